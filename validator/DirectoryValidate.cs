/*
 * Command-line action that validates every .xml file in one folder, and in its subfolders when
 * AllDirectories is set. Results go into one shared protocol or into one protocol per file. Parse
 * stores the folder. OnExecute lists the files and loads the КАФ data once through _val. Then, for
 * each file, it sets _val.ValidateProtocol, calls PerfomValidation and then Validate, and always
 * calls DropDB afterwards.
 */
using System;

using System.IO;

namespace validator
{
    public class DirectoryValidate : BaseAction
    {
        private string _validatingDir;

        /// <summary>
        /// Выполняет действие
        /// </summary>
        protected override void OnExecute()
        {
            DirectoryInfo di = new DirectoryInfo(_validatingDir);
            // The extension matches in any case, as the "*.XML" pattern does on Windows; a file
            // system pattern is case-sensitive elsewhere. Subfolders are included only when
            // AllDirectories is set.
            FileInfo[] fileList = Array.FindAll(di.GetFiles("*", _val.AllDirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly), f => f.Extension.Equals(".XML", StringComparison.OrdinalIgnoreCase));
            // When no files match, nothing is loaded or validated and the protocol flag is turned
            // off; the run only prints and logs a message.
            if (fileList.Length == 0)
            {
                _val.NeedSaveProtocol = false;
                Console.WriteLine(string.Format("В указанном каталоге \"{0}\" отсутствуют файлы (*.xml) для проверки", _validatingDir));
                NLogger.Log.Info(string.Format("В указанном каталоге \"{0}\" отсутствуют файлы (*.xml) для проверки", _validatingDir));
                return;
            }

            try
            {
                // LoadKAF runs once before the loop, and a failure here stops the whole action.
                _val.LoadKAF();
            }
            catch (Exception e)
            {
                throw e;
            }

            ValidateProtocol protocol = null;
            // In single-protocol mode one protocol is created and registered here and every file
            // is added to it; otherwise the loop creates one protocol per file.
            if (_val.SingleProtocol)
            {
                protocol = new ValidateProtocol();
                protocol.Version = _val.Version;
                protocol.XSLUPP = _val.Config.XSLUPP;
                _protocols.Add(protocol);
            }

            foreach (FileInfo fi in fileList)
            {
                try
                {
                    if (!_val.SingleProtocol)
                    {
                        protocol = new ValidateProtocol();
                        protocol.Version = _val.Version;
                        protocol.XSLUPP = _val.Config.XSLUPP;
                        _protocols.Add(protocol);
                    }
                    // Path is set again for each file, so a shared protocol keeps the folder of
                    // the last file processed.
                    protocol.AddFile(_val.FullPath ? fi.FullName : fi.Name);
                    protocol.Path = fi.Directory.FullName;

                    _val.ValidateProtocol = protocol;
                    _val.PerfomValidation(fi.FullName);
                    _val.Validate();
                }
                catch (ValidatorException ve)
                {
                    // A ValidatorException for one file is printed and logged and the loop moves
                    // to the next file; any other exception ends the action after the finally
                    // block has run.
                    Console.WriteLine(ve.Message);
                    NLogger.Log.Info(ve, "Ошибки валидации: ");
                }
                catch (Exception e)
                {
                    throw e;
                }
                finally
                {
                    // Runs after every file, including files whose validation threw.
                    _val.DropDB();
                }
            }
        }

        /// <summary>
        /// Разбор параметров строки запуска
        /// </summary>
        /// <param name="parameters">Список параметров строки запуска</param>
        /// <returns>Количество использованных параметров</returns>
        protected override int Parse(string[] parameters)
        {
            try
            {
                // Reads the folder at index 1 and returns 2 as the number of arguments consumed.
                if (parameters.Length < 2)
                {
                    throw new Exception("Недостаточное количество параметров запуска");
                }
                else
                {
                    if (!Directory.Exists(parameters[1]))
                    {
                        throw new Exception("Директория " + parameters[1] + " не существует");
                    }
                    _validatingDir = parameters[1];

                    return 2;
                }
            }
            catch (Exception e)
            {
                _val.NeedSaveProtocol = false;
                throw e;
            }
        }
    }
}
