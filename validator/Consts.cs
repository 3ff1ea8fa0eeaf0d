using System;
using System.Collections.Generic;

using System.IO;
using System.Windows.Forms;

using System.Xml.Serialization;

namespace validator
{
    /// <summary>
    /// Константы
    /// </summary>
    public class Consts
    {
        private static List<char> _endVarNameSymbols;
        private static string _AF4Namespace;
        private static string _SUPPNamespace;

        private static string _validatorDirectory;

        /// <summary>
        /// Конструктор
        /// </summary>
        static Consts()
        {
            _endVarNameSymbols = new List<char>();
            // Characters that end a variable name when scanning script text, including whitespace,
            // brackets, quotes and separators.
            _endVarNameSymbols.AddRange(new Char[] { '/', ' ', '\n', ')', '=', ':', '\'', '[', ',', '\r', '\t', ']' });

            _AF4Namespace = "http://пф.рф/АФ/2017-08-21";
            _SUPPNamespace = "http://пф.рф/СУПП/2017-09-04";

            // The folder of the running executable, without a trailing backslash. That is why
            // every file-name constant below starts with "\".
            _validatorDirectory = new FileInfo(System.Windows.Forms.Application.ExecutablePath).DirectoryName;
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        private Consts()
        {
        }

        /// <summary>
        /// Имя файла конфигурации 
        /// </summary>
        public static string ConfigFilename { get; } = @"\config.xml";

        /// <summary>
        /// Имя файла схемы конфигурационного файла
        /// </summary>
        public static string ConfigXSDFilename { get; } = @"\xsd\КМП_2018-07-17.xsd";

        /// <summary>
        /// Имя файла схемы НМП
        /// </summary>
        public static string NMPXSDFilename { get; } = @"\xsd\АФ\Конструктор\НМП_2018-05-27.xsd";

        /// <summary>
        /// Имя файла схемы КАФ
        /// </summary>
        public static string KAFXSDFilename { get; } = @"\xsd\АФ\Конструктор\КАФ_2018-05-31.xsd";

        /// <summary>
        /// Имя файла схемы КСАФ
        /// </summary>
        public static string KSAFXSDFilename { get; } = @"\xsd\АФ\Конструктор\КСАФ_2018-04-03.xsd";

        /// <summary>
        /// Имя файла схемы СПАФ
        /// </summary>
        public static string SPAFXSDFilename { get; } = @"\xsd\АФ\Правила проверок\СПАФ_2018-07-09.xsd";

        /// <summary>
        /// Имя файла схемы ППВАФ
        /// </summary>
        public static string PPVAFXSDFilename { get; } = @"\xsd\АФ\Правила проверок\ППВАФ_2018-05-27.xsd";

        /// <summary>
        /// Имя файла схемы КВАФ
        /// </summary>
        public static string KVAFXSDFilename { get; } = @"\xsd\АФ\Классификаторы\КВАФ.xsd";

        /// <summary>
        /// Имя файла схемы ТипыОАФ
        /// </summary>
        public static string OAFXSDFilename { get; } = @"\xsd\АФ\ТипыОАФ_2017-06-01.xsd";

        /// <summary>
        /// Имя файла схемы ТипыАФ
        /// </summary>
        public static string AFXSDFilename { get; } = @"\xsd\ТипыАФ_2017-08-21.xsd";

        /// <summary>
        /// Имя файла схемы УнифТипы
        /// </summary>
        public static string UTXSDFilename { get; } = @"\xsd\УнифТипы_2017-08-21.xsd";

        /// <summary>
        /// Префикс пространства имен типа КАФ
        /// </summary>
        public static string KAFPrefix { get; } = "c";

        /// <summary>
        /// Префикс пространства имен типа КСАФ
        /// </summary>
        public static string KSAFPrefix { get; } = "c";

        /// <summary>
        /// Префикс пространства имен типа СПАФ 
        /// </summary>
        public static string SPAFPrefix { get; } = "s";

        /// <summary>
        /// Префикс пространства имен типа ППВАФ
        /// </summary>
        public static string PPVAFPrefix { get; } = "cs";

        /// <summary>
        /// Префикс пространства имен типа СУПП 
        /// </summary>
        public static string SUPPPrefix { get; } = "supp";

        /// <summary>
        /// Префикс пространства имен типа АФ
        /// </summary>
        public static string AF4Prefix { get; } = "af4";

        /// <summary>
        /// Список символов, определяющих конец имени переменной 
        /// </summary>
        public static List<char> EndVarNameSysmbols
        {
            get { return _endVarNameSymbols; }
        }

        /// <summary>
        /// Пространство имен типа АФ
        /// </summary>
        public static string AF4Namespace
        {
            get { return _AF4Namespace; }
        }

        /// <summary>
        /// Пространство имен типа СУПП
        /// </summary>
        public static string SUPPNamespace
        {
            get { return _SUPPNamespace; }
        }

        /// <summary>
        /// Каталог, в котором расположен модуль проверки
        /// </summary>
        public static string ValidatorDirectory
        {
            get { return _validatorDirectory; }
        }
    }
}
