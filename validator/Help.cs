/*
 * Prints the program's help text: a version line built from the assembly version, the launch
 * format, the modes and the extra flags, in Russian. It then waits for console input so the text
 * stays visible, and sets NeedSaveProtocol on _val to false before printing anything.
 */
using System;

namespace validator
{
    public class Help : BaseAction
    {
        protected override void OnExecute()
        {
            _val.NeedSaveProtocol = false;
            string version = typeof(Help).Assembly.GetName().Version.Major.ToString() + "." + typeof(Help).Assembly.GetName().Version.Minor.ToString()
                + "." + typeof(Help).Assembly.GetName().Version.Build.ToString()
                + (typeof(Help).Assembly.GetName().Version.Revision == 0 ? "" : "." + typeof(Help).Assembly.GetName().Version.Revision.ToString());
            Console.WriteLine(@"Модуль проверки версии " + version);
            Console.WriteLine(@"Формат запуска: validator.exe mode arg1 [arg2... argN] [flag1... flagN]");
            Console.WriteLine(@"Описание режимов запуска (mode):");
            Console.WriteLine("-f arg1                  валидация одного файла, arg1 - файл для валидации");
            Console.WriteLine("-d arg1                  валидация файлов в директории, arg1 - директория, содержащая файлы для валидации");
            Console.WriteLine("-c arg1 arg2 arg3        компиляция xquery-кода, arg1 - путь до файла конструктора, arg2 - файл сценария, arg3 - путь для сохранения протокола компиляции");
            Console.WriteLine("");
            Console.WriteLine(@"Описание дополнительных флагов (flag):");
            // The -e and -s flags listed here are the ones Program scans for before any action
            // runs, so they work with every mode.
            Console.WriteLine("-e                       выставляет кодировку выходного потока консоли в windows-1251 (для интеграции с Stylus Studio)");
            Console.WriteLine("-oe                      вывод в УПП только сообщений об ошибке");
            Console.WriteLine("-s                       \"тихий\" режим работы");
            Console.WriteLine("-fp                      вывод полного имени проверяемого файла в УПП, по умолчанию равен false");
            Console.WriteLine("-all                     в режиме запуска -d проверка всех файлов в текущем и во всех вложенных каталогах, по умолчанию равен false");
            Console.WriteLine("-cp                      сохраняет УПП в каталог с проверяемым файлом, игнорируя значение из файла конфигурации модуля проверки");
            Console.WriteLine("-bm                      выполняет измерение времени выполнения ряда операций при работе модуля проверки");
            Console.WriteLine("-up:arg1 (-up=arg1)      сохраняет УПП в каталог arg1, игнорируя значение из файла конфигурации модуля проверки");
            Console.WriteLine("-sp                      сохраняет все УПП в один файл");
            Console.WriteLine("-ua:arg1 (-ua=arg1)      установка пути до каталога arg1, где находится сборка Альбома форматов, игнорируя значение параметра КаталогСборки из конфигурационного файла");
            // Blocks until the user enters input, so the help stays on screen when the program is
            // started from a shell or window that would otherwise close.
            Console.Read();
        }
    }
}
