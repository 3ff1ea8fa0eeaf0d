/*
 * Holds the XPath expressions used to read the check, configuration and protocol XML documents,
 * each built from the prefixes in Consts. All except SUPPFilename and SUPPFilenamePart are fixed
 * in static fields when the type is initialized; SUPPFilename builds its string again on every
 * read. The expressions must be evaluated with a namespace manager that maps the prefixes s, cs,
 * c, af4 and supp. Some are absolute paths from the document root; others are relative to a
 * context node and use the child, parent, ancestor or descendant-or-self axes.
 */
namespace validator
{
    public class EnumExpressions
    {
        /// <summary>
        /// Private constructor, so the type is used only through its static members.
        /// </summary>
        private EnumExpressions()
        {
        }

        /// <summary>
        /// Evaluates to /supp:СУПП/supp:ИмяФайла, an absolute path from the document root.
        /// </summary>
        public static string SUPPFilename
        {
            get
            {
                return "/" + Consts.SUPPPrefix + ":СУПП/" + Consts.SUPPPrefix + ":ИмяФайла";
            }
        }

        /// <summary>
        /// Selects all element children of the context node.
        /// </summary>
        public static string SUPPFilenamePart
        {
            get { return "child::*"; }
        }

        /// <summary>
        /// Evaluates to cs:ОписаниеПроверок with no leading slash or axis; _functions adds the "/"
        /// in front.
        /// </summary>
        private static string _rootElementChecks = Consts.PPVAFPrefix + ":" + "ОписаниеПроверок";
        public static string RootElementChecks
        {
            get
            {
                return _rootElementChecks;
            }
        }

        /// <summary>
        /// Evaluates to /s:СценарийПроверок/s:Переменные/s:Переменная.
        /// </summary>
        private static string _variables = "/" + Consts.SPAFPrefix + ":"  + "СценарийПроверок/" + Consts.SPAFPrefix + ":" + "Переменные/" + Consts.SPAFPrefix + ":" + "Переменная";
        public static string Variables
        {
            get
            {
                return _variables;
            }
        }

        /// <summary>
        /// Static initializers run in textual order, so _rootElementChecks, declared above, is
        /// already set here; if this field came first, that part would be null and concatenate as
        /// an empty string. The result, /cs:ОписаниеПроверок//child::cs:Функция, selects every
        /// Функция at any depth below the root element.
        /// </summary>
        private static string _functions = "/" + _rootElementChecks + "//child::" + Consts.PPVAFPrefix + ":" + "Функция";
        public static string Functions
        {
            get
            {
                return _functions;
            }
        }

        /// <summary>
        /// Relative path that selects the direct БлокПроверок children of the context node.
        /// </summary>
        private static string _checkBlock = "child::" + Consts.PPVAFPrefix + ":" + "БлокПроверок";
        public static string CheckBlock
        {
            get
            {
                return _checkBlock;
            }
        }

        private static string _check = "child::" + Consts.PPVAFPrefix + ":" + "Проверка";
        public static string Check
        {
            get
            {
                return _check;
            }
        }

        private static string _description = "child::" + Consts.PPVAFPrefix + ":" + "Описание";
        public static string Description
        {
            get
            {
                return _description;
            }
        }

        /// <summary>
        /// Selects the Запрос children of the context node's parent, so it matches the context
        /// node's siblings as well as the node itself when its name matches.
        /// </summary>
        private static string _query = "parent::*/child::" + Consts.PPVAFPrefix + ":" + "Запрос";
        public static string Query
        {
            get
            {
                return _query;
            }
        }

        /// <summary>
        /// Evaluates to cs:Реализация/cs:Версия, a relative path with two steps.
        /// </summary>
        private static string _versionCheck = Consts.PPVAFPrefix + ":" + "Реализация/" + Consts.PPVAFPrefix + ":" + "Версия";
        public static string CheckVersion
        {
            get
            {
                return _versionCheck;
            }
        }

        private static string _nsVersion = Consts.PPVAFPrefix + ":" + "ПИ";
        public static string NSVersion
        {
            get
            {
                return _nsVersion;
            }
        }

        private static string _errorClass = "child::" + Consts.PPVAFPrefix + ":" + "КодРезультата";
        public static string ErrorClass
        {
            get { return _errorClass; }
        }

        /// <summary>
        /// The leading // makes it find ОпределениеДокумента anywhere in the document, whatever the
        /// context node is.
        /// </summary>
        private static string _defineDoc = "//descendant-or-self::" + Consts.KAFPrefix + ":" + "ОпределениеДокумента";
        public static string DefineDoc
        {
            get
            {
                return _defineDoc;
            }
        }

        private static string _xsdDoc = Consts.KAFPrefix + ":" + "Схема";
        public static string XSDDoc
        {
            get
            {
                return _xsdDoc;
            }
        }

        /// <summary>
        /// Selects the direct af4:Декларация children of the context node.
        /// </summary>
        private static string _declaration = "child::" + Consts.AF4Prefix + ":" + "Декларация";
        public static string Declaration
        {
            get
            {
                return _declaration;
            }
        }

        /// <summary>
        /// Matches the context node itself or any descendant named Сценарий.
        /// </summary>
        private static string _scriptFile = "descendant-or-self::" + Consts.KAFPrefix + ":" + "Сценарий";
        public static string ScriptFile
        {
            get
            {
                return _scriptFile;
            }
        }
        /// <summary>
        /// Uses the s prefix, unlike the cs-prefixed function paths around it.
        /// </summary>
        private static string _ns = "child::" + Consts.SPAFPrefix + ":" + "ПространствоИмен";
        public static string Namespace
        {
            get
            {
                return _ns;
            }
        }
        /// <summary>
        /// Evaluates to cs:Параметры/cs:Параметр, relative to a function element.
        /// </summary>
        private static string _params = Consts.PPVAFPrefix + ":" + "Параметры/" + Consts.PPVAFPrefix + ":" + "Параметр";
        public static string Parameters
        {
            get
            {
                return _params;
            }
        }

        private static string _returnType = "child::" + Consts.PPVAFPrefix + ":" + "ТипВозвращаемогоЗначения";
        public static string ReturnType
        {
            get
            {
                return _returnType;
            }
        }

        private static string _funcBody = "child::" + Consts.PPVAFPrefix + ":" + "ТелоФункции";
        public static string BodyFuction
        {
            get
            {
                return _funcBody;
            }
        }

        /// <summary>
        /// Evaluates to s:Значения/s:Значение, relative to a variable element.
        /// </summary>
        private static string _varValue = Consts.SPAFPrefix + ":" + "Значения/" + Consts.SPAFPrefix + ":" + "Значение";
        public static string VariableValue
        {
            get
            {
                return _varValue;
            }
        }

        /// <summary>
        /// The leading // matches Проверки elements anywhere in the document.
        /// </summary>
        private static string _checkScript = "//" + Consts.SPAFPrefix + ":" + "Проверки/" + Consts.SPAFPrefix + ":" + "Проверка";
        public static string CheckScript
        {
            get
            {
                return _checkScript;
            }
        }

        private static string _checkFile = Consts.SPAFPrefix + ":" + "Файл";
        public static string CheckFile
        {
            get
            {
                return _checkFile;
            }
        }

        /// <summary>
        /// Evaluates to s:ИспользуемыеПеременные/s:Переменная, relative to the context node.
        /// </summary>
        private static string _usedVars = Consts.SPAFPrefix + ":" + "ИспользуемыеПеременные/" + Consts.SPAFPrefix + ":" + "Переменная";
        public static string UsedVariables
        {
            get
            {
                return _usedVars;
            }
        }

        /// <summary>
        /// Returns the Код attribute of the nearest ТипДокумента ancestor, because [1] on the
        /// reverse ancestor axis picks the closest one.
        /// </summary>
        private static string _codeDoc = "ancestor::" + Consts.KAFPrefix + ":" + "ТипДокумента[1]/@Код";
        public static string CodeDoc
        {
            get
            {
                return _codeDoc;
            }
        }

        private static string _informationExchangeCode = "child::" + Consts.PPVAFPrefix + ":" + "КодИнформационногоОбмена";
        public static string InformationExchangeCode
        {
            get
            {
                return _informationExchangeCode;
            }
        }

        private static string _checkBlockCode = "child::" + Consts.PPVAFPrefix + ":" + "КодБлокаПроверок";
        public static string CheckBlockCode
        {
            get
            {
                return _checkBlockCode;
            }
        }

        /// <summary>
        /// Relative path to the Проверка entries under ВключаемыеПроверки.
        /// </summary>
        private static string _includeChecks = Consts.SPAFPrefix + ":" + "ВключаемыеПроверки/" + Consts.SPAFPrefix + ":" + "Проверка";
        public static string IncludeChecks
        {
            get
            {
                return _includeChecks;
            }
        }

        /// <summary>
        /// Relative path to the Проверка entries under ИсключаемыеПроверки.
        /// </summary>
        private static string _excludeChecks = Consts.SPAFPrefix + ":" + "ИсключаемыеПроверки/" + Consts.SPAFPrefix + ":" + "Проверка";
        public static string ExcludeChecks
        {
            get
            {
                return _excludeChecks;
            }
        }

        /// <summary>
        /// Evaluates to /s:СценарийПроверок/s:ПространстваИмен/s:ПространствоИмен.
        /// </summary>
        private static string _namespaces = "/" + Consts.SPAFPrefix + ":" + "СценарийПроверок/" + Consts.SPAFPrefix + ":" + "ПространстваИмен/" + Consts.SPAFPrefix + ":" + "ПространствоИмен";
        public static string Namespaces
        {
            get
            {
                return _namespaces;
            }
        }

        /// <summary>
        /// Evaluates to /supp:СУПП/supp:УПП.
        /// </summary>
        private static string _nsUPP = "/" + Consts.SUPPPrefix + ":" + "СУПП/" + Consts.SUPPPrefix + ":" + "УПП";
        public static string ProtocolNamespace
        {
            get
            {
                return _nsUPP;
            }
        }

        /// <summary>
        /// Selects the Элемент children of the root СУПП, not the ones in СписокЭлементов.
        /// </summary>
        private static string _sysInfoUpp = "/" + Consts.SUPPPrefix + ":" + "СУПП/" + Consts.SUPPPrefix + ":" + "Элемент";
        public static string SystemInfoUPP
        {
            get
            {
                return _sysInfoUpp;
            }
        }

        /// <summary>
        /// Relative path to the Элемент entries under СписокЭлементов.
        /// </summary>
        private static string _element = Consts.SUPPPrefix + ":" + "СписокЭлементов/" + Consts.SUPPPrefix + ":" + "Элемент";
        public static string Element
        {
            get
            {
                return _element;
            }
        }

        private static string _elementName = Consts.SUPPPrefix + ":" + "Название";
        public static string ElementName
        {
            get
            {
                return _elementName;
            }
        }

        private static string _elementXPath = Consts.SUPPPrefix + ":" + "Путь";
        public static string ElementXPath
        {
            get
            {
                return _elementXPath;
            }
        }

        private static string _elementPrefix = Consts.SUPPPrefix + ":" + "Префикс";
        public static string ElementPrefix
        {
            get
            {
                return _elementPrefix;
            }
        }

        /// <summary>
        /// Matches the context node itself or any descendant named СУПП.
        /// </summary>
        private static string _scriptUPP = "descendant-or-self::" + Consts.KAFPrefix + ":" + "СУПП";
        public static string ScriptUPP
        {
            get
            {
                return _scriptUPP;
            }
        }

        /// <summary>
        /// Takes the nearest ancestor that has a СУППпоУмолчанию child and selects that child, so a
        /// closer setting wins over one higher up the tree.
        /// </summary>
        private static string _defaultScriptUPP = "ancestor::*[" + Consts.KAFPrefix + ":СУППпоУмолчанию][1]/" + Consts.KAFPrefix + ":СУППпоУмолчанию";
        public static string DefaultScriptUPP
        {
            get
            {
                return _defaultScriptUPP;
            }
        }

        /// <summary>
        /// A union of СУППпоУмолчанию under the root element and under its КСАФ child; [1] on the
        /// parenthesized union picks the first one in document order.
        /// </summary>
        private static string _kafDefaultScriptUPP = "(/child::*/" + Consts.KAFPrefix + ":СУППпоУмолчанию | /child::*/" + Consts.KAFPrefix + ":КСАФ/" + Consts.KAFPrefix + ":СУППпоУмолчанию)[1]";
        public static string KafDefaultScriptUPP
        {
            get
            {
                return _kafDefaultScriptUPP;
            }
        }

        /// <summary>
        /// Evaluates to /s:СценарийПроверок/s:КорневойТэг.
        /// </summary>
        private static string _rootDB = "/" + Consts.SPAFPrefix + ":СценарийПроверок/" + Consts.SPAFPrefix + ":КорневойТэг";
        public static string RootDB
        {
            get
            {
                return _rootDB;
            }
        }
    }
}
