/*
 * Validator prepares and runs the checking of XML files, one after another, against a format
 * assembly described by local configuration, XSD, script and rule files. Init loads the
 * configuration, validates and deserializes the assembly file and confirms that the files it names
 * exist. CreateContext then builds the shared EvaluationContext, and LoadKAF loads the KAF or KSAF
 * file. For each checked file, PerfomValidation resets per-file state, loads the file into a BaseX
 * database, finds its document type by running the definition queries from the KAF file, and
 * gathers variables, rule sets, protocol settings and XSD paths. Validate then runs XSD validation
 * and the XQuery rule sets and records results in the current module of ValidateProtocol. The
 * caller must set ValidateProtocol and BaseXSession before PerfomValidation, and DropDB removes
 * the databases that the run created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Xml.Xsl;
using BaseXClient;
using NLog;
using System.Linq;

namespace validator
{
    public class Validator
    {
        /// <summary>
        /// Path of the file under check. PerfomValidation sets it first, and Validate and the
        /// root-namespace helpers read the file from this path.
        /// </summary>
        private string _fname;

        /// <summary>
        /// Shared evaluation context. It stays null until CreateContext, and it carries the current
        /// ValidateFile, the error buffers, the namespaces and the Checks set being run. Every
        /// per-file method reads it.
        /// </summary>
        private EvaluationContext _ctx;

        /// <summary>
        /// Schema paths read by _xmlValidate. Init adds the bundled assembly schema, and
        /// PerfomValidation clears the list after loading the checked file into BaseX.
        /// </summary>
        private List<string> _xsdSchemas;
        /// <summary>
        /// One Checks set per rule file, built by PerfomValidation. Validate runs them in list
        /// order.
        /// </summary>
        private List<Checks> _checks;
        /// <summary>
        /// The four variable maps are keyed by variable name, then by integer check ID. External
        /// and load-file variables store the variable name itself, root variables store "name as
        /// type", and the rest store their declaration text. PerfomValidation fills them from every
        /// script and reads them when it builds each Checks set.
        /// </summary>
        private Dictionary<string, Dictionary<int, string>> _externalVariables;
        private Dictionary<string, Dictionary<int, string>> _loadFileVariables;
        private Dictionary<string, Dictionary<int, string>> _rootVariables;
        private Dictionary<string, Dictionary<int, string>> _variables;
        /// <summary>
        /// Configuration loaded by LoadConfig. AssemblyPath, AssemblyFile and ProtocolPath are
        /// overwritten at run time from flags and from the checked file's location.
        /// </summary>
        private Config _cfg;
        /// <summary>
        /// Code of the document type found in PerfomValidation. It is also copied to the protocol.
        /// </summary>
        private string _codeForm;
        /// <summary>
        /// Module that collects one ValidateFile per checked file. With SingleProtocol on,
        /// PerfomValidation keeps reusing the same module.
        /// </summary>
        private ValidateModule _module;
        private bool _setDefaultEncoding;
        private bool _onlyErrors;
        private bool _silentMode;
        /// <summary>
        /// Version number from the assembly parameters, set in CreateContext. It appears in the
        /// module title and in the version-mismatch messages.
        /// </summary>
        private string _version;
        private bool _needSaveProtocol;
        /// <summary>
        /// _scriptNamespaces maps a prefix to a URI. _defaultNamespace maps a URI to the fixed
        /// prefix "ns1". Both are handed to the context as its namespaces.
        /// </summary>
        private Dictionary<string, string> _scriptNamespaces, _prefixTable, _defaultNamespace;
        private bool _fullPath;
        private bool _allDirs;
        /// <summary>
        /// Assembly parameters deserialized from the assembly file in Init. The NMP sections decide
        /// which files must exist and what LoadKAF loads.
        /// </summary>
        private AssemblyParams _assembly;
        /// <summary>
        /// Prefix-to-namespace map for the protocol, read by LoadSUPP from the protocol schema. It
        /// is cleared at the start of each PerfomValidation.
        /// </summary>
        private Dictionary<string, string> _nsUPP;
        /// <summary>
        /// System-information element tree built by LoadSUPP. In Validate the context fills it and
        /// the protocol receives it.
        /// </summary>
        private List<Element> _sysInfo;
        private bool _outUppFName, _currentPath;
        /// <summary>
        /// Names of the BaseX databases created during the run: the checked file's database and one
        /// per load-file variable. DropDB drops them and empties the list.
        /// </summary>
        private List<string> _dbList;
        /// <summary>
        /// True when the assembly declares a KSAF section. LoadKAF then loads the KSAF XML file
        /// instead of the KAF one.
        /// </summary>
        private bool _isKSAF;
        private bool _noBaseX;
        private bool _benchmark_brief, _benchmark_full;
        /// <summary>
        /// Created in Init, loaded by LoadKAF. PerfomValidation queries its document for the
        /// definitions, scripts, СУПП and XSD entries.
        /// </summary>
        private KAFFile _KAFFile;
        /// <summary>
        /// DOM copy of the checked file, used only when error line numbers are on. Otherwise it
        /// stays null.
        /// </summary>
        private ValFile _valFile;
        /// <summary>
        /// XSD paths for the found document type, filled in PerfomValidation and used by Validate.
        /// </summary>
        private List<string> _valXsdSchemas;
        /// <summary>
        /// Version of the running assembly, formatted in the constructor.
        /// </summary>
        private string _validatorVersion;
        /// <summary>
        /// Set by SetIsNeedErrorLineNumber for each file. It chooses between the DOM path through
        /// ValFile and the streaming path that reads from disk.
        /// </summary>
        private bool _isNeedErrorLineNumber;
        /// <summary>
        /// BaseX client session supplied by the caller. CreateDB, DropDB and the definition queries
        /// all run through it.
        /// </summary>
        private Session _BaseXSession;
        /// <summary>
        /// Protocol directory from the -up flag. When set, it overrides both the configured path
        /// and CurrentPath.
        /// </summary>
        private string _customProtocolPath;
        /// <summary>
        /// When true, every checked file goes into one module instead of a new module per file.
        /// </summary>
        private bool _singleProtocol;
        /// <summary>
        /// Assembly directory from the -ua flag. LoadConfig applies it in place of the configured
        /// one.
        /// </summary>
        private string _customAssemblyPath;
        private ValidateProtocol _validateProtocol;
        /// <summary>
        /// Protocol that receives modules, namespaces, system info, code form and file name
        /// settings. It must be set before PerfomValidation and Validate, which write to it on
        /// every path, including failures.
        /// </summary>
        public ValidateProtocol ValidateProtocol
        {
            get { return _validateProtocol; }
            set { _validateProtocol = value; }
        }
        private EvaluationContext CreateContextInternal()
        {
            return new EvaluationContext();
        }
        public ValidateModule Module
        {
            get { return _module; }
        }
        public string CodeForm
        {
            get { return _codeForm; }
        }
        public string Version
        {
            get { return _version; }
        }
        public string ProtocolPath
        {
            // Returns an empty string before Init has loaded the configuration. After
            // PerfomValidation it can point to the checked file's directory or to the custom path.
            get { if (_cfg == null) { return ""; } return _cfg.ProtocolPath; }
        }
        public bool SetDefaultEncoding
        {
            get { return _setDefaultEncoding; }
            set { _setDefaultEncoding = value; }
        }
        public bool OnlyErrors
        {
            get { return _onlyErrors; }
            set { _onlyErrors = value; }
        }
        public bool SilentMode
        {
            get { return _silentMode; }
            set { _silentMode = value; }
        }
        public bool NeedSaveProtocol
        {
            get { return _needSaveProtocol; }
            set { _needSaveProtocol = value; }
        }
        /// <summary>
        /// Human-readable summary lines. They are joined with newlines and accumulate over the life
        /// of this Validator; only the constructor resets them.
        /// </summary>
        public string EndMessage
        {
            get { return _endMessage; }
        }
        public Config Config
        {
            get { return _cfg; }
        }
        public bool FullPath
        {
            get { return _fullPath; }
            set { _fullPath = value; }
        }
        public bool AllDirectories
        {
            get { return _allDirs; }
            set { _allDirs = value; }
        }
        public AssemblyParams AssemblyParams
        {
            get { return _assembly; }
        }
        public Dictionary<string, string> ProtocolNamespaces
        {
            get { return _nsUPP; }
        }
        public List<Element> SystemInfo
        {
            get { return _sysInfo; }
        }
        public bool OutputUPPFileName
        {
            get { return _outUppFName; }
            set { _outUppFName = value; }
        }
        public bool CurrentPath
        {
            get { return _currentPath; }
            set { _currentPath = value; }
        }
        public List<string> DBList
        {
            get { return _dbList; }
            set { _dbList = value; }
        }

        public bool NoBaseX
        {
            get { return _noBaseX; }
            set { _noBaseX = value; }
        }
        public bool BenchmarkBrief
        {
            get { return _benchmark_brief; }
            set { _benchmark_brief = value; }
        }
        public bool BenchmarkFull
        {
            get { return _benchmark_full; }
            set { _benchmark_full = value; }
        }
        public KAFFile KAFFile
        {
            get { return _KAFFile; }
        }
        public ValFile ValFile
        {
            get { return _valFile; }
        }

        public List<string> ValXsdSchemas
        {
            get { return _valXsdSchemas; }
        }
        public string ValidatorVersion
        {
            get { return _validatorVersion; }
        }
        public Session BaseXSession
        {
            get { return _BaseXSession; }
            set { _BaseXSession = value; }
        }
        /// <summary>
        /// Null until CreateContext has run.
        /// </summary>
        public EvaluationContext EvaluationContext
        {
            get { return _ctx; }
        }
        public string CustomProtocolPath
        {
            get { return _customProtocolPath; }
            set { _customProtocolPath = value; }
        }
        public bool SingleProtocol
        {
            get { return _singleProtocol; }
            set { _singleProtocol = value; }
        }
        public string CustomAssemblyPath
        {
            get { return _customAssemblyPath; }
            set { _customAssemblyPath = value; }
        }
        /// <summary>
        /// Wraps _xmlValidate so that XML parse errors and schema validation errors become text in
        /// _ctx.XmlErrors instead of escaping. Any other exception is rethrown, and a context must
        /// already exist.
        /// </summary>
        private void XmlValidate(FileInfo fName)
        {
            try
            {
                _xmlValidate(fName);
            }
            catch (XmlException e)
            {
                // The line and position come from the caught exception and are placed before its
                // message, one error per line.
                _ctx.XmlErrors.Append("Строка " + e.LineNumber + ", позиция " + e.LinePosition + ": " + e.Message + "\n");
            }
            catch (XmlSchemaValidationException e2)
            {
                _ctx.XmlErrors.Append("Строка " + e2.LineNumber + ", позиция " + e2.LinePosition + ": " + e2.Message + "\n");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Reads every schema in _xsdSchemas into one reader setting and then reads the whole file
        /// through a validating reader. No validation handler is attached to the settings, so the
        /// first schema error is thrown as XmlSchemaValidationException and stops the read.
        /// </summary>
        private void _xmlValidate(FileInfo fName)
        {
            XmlReader xrValidating = null;
            try
            {
                Dictionary<string, string> ns = new Dictionary<string, string>();
                // Dictionary ns records the target namespace of each loaded schema so the root
                // element's namespace can be matched against it below.
                XmlReaderSettings xrSettings = new XmlReaderSettings();
                foreach (string xsd in _xsdSchemas)
                {
                    // Errors found while parsing a schema file itself go to
                    // r_ValidationEventHandler, which writes them into the context's XmlErrors.
                    XmlReader xsdSchema = XmlReader.Create(xsd);
                    XmlSchema sch = XmlSchema.Read(xsdSchema, r_ValidationEventHandler);
                    // A schema without a targetNamespace gives a null key, and Dictionary.Add
                    // rejects null keys with ArgumentNullException.
                    ns.Add(sch.TargetNamespace, sch.TargetNamespace);
                    xrSettings.Schemas.Add(sch);
                    xsdSchema.Close();
                }
                // Schema validation only happens while the reader advances, so the settings alone
                // check nothing until the read loop below.
                xrSettings.ValidationType = ValidationType.Schema;
                xrValidating = XmlReader.Create(fName.FullName, xrSettings);
                xrValidating.MoveToContent();
                // The root element's namespace must be the target namespace of one of the loaded
                // schemas. Two schemas with the same target namespace throw at ns.Add above.
                if (!ns.ContainsKey(xrValidating.NamespaceURI))
                {
                    throw new Exception("Пространство имен по умолчанию в проверяемом файле отличается от пространства имен по-умолчанию, указанного в схеме");
                }
                // The loop that follows reads to the end of the file, so every node passes through
                // schema validation. A file that is valid up to its last node raises nothing.
                xrValidating.MoveToContent();
                while (xrValidating.Read());
            }
            catch (XmlException ex)
            {
                // The error is thrown again with line and position folded into the message text.
                // The new exception gets only that message, and its own line and position
                // properties are not set from the original.
                throw new XmlException("Строка " + ex.LineNumber + ", позиция " + ex.LinePosition + ": " + ex.Message + "\n");
            }
            catch (XmlSchemaValidationException ex)
            {
                throw new XmlSchemaValidationException("Строка " + ex.LineNumber + ", позиция " + ex.LinePosition + ": " + ex.Message + "\n");
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // The checked file is released on the error paths too.
                if (xrValidating != null)
                {
                    xrValidating.Close();
                }
            }
        }

        /// <summary>
        /// Called while a schema file is read. It appends the line, position and message to the
        /// context's XmlErrors.
        /// </summary>
        private void r_ValidationEventHandler(object sender, ValidationEventArgs e)
        {
            _ctx.XmlErrors.Append("Строка " + e.Exception.LineNumber + ", позиция " + e.Exception.LinePosition + ": " + e.Message + "\n");
        }
        private string _endMessage = "";
        /// <summary>
        /// Sets empty collections and the default flags. Protocol saving starts enabled, and every
        /// other switch starts off.
        /// </summary>
        public Validator()
        {
            try
            {
                _module = null;
                _xsdSchemas = new List<string>();
                _checks = new List<Checks>();
                _externalVariables = new Dictionary<string, Dictionary<int, string>>();
                _loadFileVariables = new Dictionary<string, Dictionary<int, string>>();
                _rootVariables = new Dictionary<string, Dictionary<int, string>>();
                _variables = new Dictionary<string, Dictionary<int, string>>();
                _nsUPP = new Dictionary<string, string>();
                _setDefaultEncoding = false;
                _silentMode = false;
                _onlyErrors = false;
                _validatorVersion = string.Format("{0}.{1}.{2}{3}", Assembly.GetExecutingAssembly().GetName().Version.Major,
                Assembly.GetExecutingAssembly().GetName().Version.Minor, Assembly.GetExecutingAssembly().GetName().Version.Build, Assembly.GetExecutingAssembly().GetName().Version.Revision == 0 ? "" : String.Format(".{0}", Assembly.GetExecutingAssembly().GetName().Version.Revision));
                _BaseXSession = null;
                _singleProtocol = false;
                _customAssemblyPath = null;
                _needSaveProtocol = true;
                _scriptNamespaces = new Dictionary<string, string>();
                _prefixTable = new Dictionary<string, string>();
                _endMessage = "";
                _fullPath = false;
                _allDirs = false;
                _sysInfo = new List<Element>();
                _outUppFName = false;
                _currentPath = false;
                _dbList = new List<string>();
                _noBaseX = false;
                _benchmark_brief = false;
                _benchmark_full = false;
                _customProtocolPath = null;
                _valFile = null;
                _valXsdSchemas = new List<string>();
            }
            catch (Exception ex)
            {
                if (_ctx != null)
                {
                    _module.AddFile(_ctx.ValidateFile);
                    if (!_validateProtocol.ExistsModule(_module))
                    {
                        _validateProtocol.AddModule(_module);
                    }
                }
                throw ex;
            }
        }

        /// <summary>
        /// Order matters. The configuration must give AssemblyFile first; that file is then checked
        /// against the bundled schema before it is deserialized; the parameters it gives drive the
        /// existence checks; and KAFFile is created last.
        /// </summary>
        public void Init()
        {
            try
            {
                LoadConfig();
                _cfg.Check();
                // The bundled assembly schema must exist on disk before it joins _xsdSchemas.
                if (!File.Exists(Consts.ValidatorDirectory + Consts.NMPXSDFilename))
                {
                    throw new Exception("Ошибка! Не найдена файл xsd-схемы для проверки файла сборки АФ!\nИмя файла: " + Consts.ValidatorDirectory + Consts.NMPXSDFilename);
                }
                _xsdSchemas.Add(Consts.ValidatorDirectory + Consts.NMPXSDFilename);
                try
                {
                    // Any failure here, whether parse, schema or namespace, is replaced by one
                    // message about a mismatch between the validator and the assembly, with the
                    // original message appended.
                    _xmlValidate(new FileInfo(_cfg.AssemblyFile));
                }
                catch (Exception ex)
                {
                    throw new Exception("Ошибка! Модуль проверки настроен на неподходящую версию альбома форматов ИО EVVIZO. Переустановите модуль проверки или откорректируйте файл config.xml (см. Инструкция по использованию модуля проверки Альбома форматов.docx). \nДетальная информация об ошибке: \n" + ex.Message);
                }
                LoadAssamlyParams();
                CheckAssamplyParams();
                // Decided once here. LoadKAF reads this flag to choose which XML file to load.
                _isKSAF = _assembly.NMP.KSAF != null;
                _KAFFile = new KAFFile(this);
            }
            catch (Exception ex)
            {
                // The current file is added to the module and the module to the protocol only when
                // a context already exists. After that the exception is rethrown.
                if (_ctx != null)
                {
                    _module.AddFile(_ctx.ValidateFile);
                    if (!_validateProtocol.ExistsModule(_module))
                    {
                        _validateProtocol.AddModule(_module);
                    }
                }
                throw ex;
            }
        }

        /// <summary>
        /// Deserializes AssemblyParams from the file found by LoadConfig. The stream is closed both
        /// on the success path and in finally, and closing an already closed FileStream has no
        /// effect.
        /// </summary>
        private void LoadAssamlyParams()
        {
            FileStream fs = null;
            try
            {
                XmlSerializer deserializer = new XmlSerializer(typeof(AssemblyParams));
                _assembly = new AssemblyParams();
                // FileMode.Open requires the file to exist. An empty AssemblyFile has already
                // failed in Init's schema check before this point.
                fs = new FileStream(_cfg.AssemblyFile, FileMode.Open);
                _assembly = (AssemblyParams)deserializer.Deserialize(fs);
                fs.Close();
                return;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }
        }

        /// <summary>
        /// Gathers every missing file into one newline-separated message rather than stopping at
        /// the first. For example, a missing PPVAF schema and a missing bundled UT schema produce a
        /// two-line exception.
        /// </summary>
        private void CheckAssamplyParams()
        {
            try
            {
                string txt = "";
                // XmlFile entries get a backslash inserted after AssemblyPath, while XSD and
                // DictFile entries are appended as they are. Those values therefore have to carry
                // their own leading separator.
                if (_assembly.NMP.KAF != null && !File.Exists(_cfg.AssemblyPath + "\\" + _assembly.NMP.KAF.XmlFile))
                {
                    txt += "Не найден файл-конструктор " + _cfg.AssemblyPath + "\\" + _assembly.NMP.KAF.XmlFile;
                }
                // KAF, KSAF and DictFile are optional and are checked only when present. The PPVAF
                // and SPAF sections are read without a null check, so the assembly must declare
                // them.
                if (_assembly.NMP.KAF != null && !File.Exists(_cfg.AssemblyPath + _assembly.NMP.KAF.XSD))
                {
                    txt += (txt == "" ? "" : "\n") + "Не найден путь к файлу схемы конструктора " + _cfg.AssemblyPath + _assembly.NMP.KAF.XSD;
                }
                if (!File.Exists(_cfg.AssemblyPath + _assembly.NMP.PPVAF.XSD))
                {
                    txt += (txt == "" ? "" : "\n") + "Не найден путь к файлу схемы проверок " + _cfg.AssemblyPath + _assembly.NMP.PPVAF.XSD;
                }
                if (!File.Exists(_cfg.AssemblyPath + _assembly.NMP.SPAF.XSD))
                {
                    txt += (txt == "" ? "" : "\n") + "Не найден путь к файлу схемы сценария проверок " + _cfg.AssemblyPath + _assembly.NMP.SPAF.XSD;
                }
                if (!string.IsNullOrEmpty(_assembly.NMP.DictFile) && !File.Exists(_cfg.AssemblyPath + _assembly.NMP.DictFile))
                {
                    txt += (txt == "" ? "" : "\n") + "Не найден путь к файлу классификаторов " + _cfg.AssemblyPath + _assembly.NMP.DictFile;
                }
                if (_assembly.NMP.KSAF != null && !File.Exists(_cfg.AssemblyPath + "\\" + _assembly.NMP.KSAF.XmlFile))
                {
                    txt += (txt == "" ? "" : "\n") + "Не найден файл КСАФ " + _cfg.AssemblyPath + "\\" + _assembly.NMP.KSAF.XmlFile;
                }
                if (_assembly.NMP.KSAF != null && !File.Exists(_cfg.AssemblyPath + _assembly.NMP.KSAF.XSD))
                {
                    txt += (txt == "" ? "" : "\n") + "Не найден путь к файлу схемы КСАФ " + _cfg.AssemblyPath + _assembly.NMP.KSAF.XSD;
                }
                // The bundled KAF and KSAF schemas are required only when the matching assembly
                // section exists. The SPAF, PPVAF, OAF, AF and UT schemas below are required in
                // every case.
                if (_assembly.NMP.KAF != null && !File.Exists(Consts.ValidatorDirectory + Consts.KAFXSDFilename))
                {
                    txt += (txt == "" ? "" : "\n") + "Не найден путь к файлу схемы конструктора " + Consts.ValidatorDirectory + Consts.KAFXSDFilename;
                }
                if (_assembly.NMP.KSAF != null && !File.Exists(Consts.ValidatorDirectory + Consts.KSAFXSDFilename))
                {
                    txt += (txt == "" ? "" : "\n") + "Не найден путь к файлу схемы КСАФ " + Consts.ValidatorDirectory + Consts.KSAFXSDFilename;
                }
                if (!File.Exists(Consts.ValidatorDirectory + Consts.SPAFXSDFilename))
                {
                    txt += (txt == "" ? "" : "\n") + "Не найден путь к файлу схемы сценария проверок " + Consts.ValidatorDirectory + Consts.SPAFXSDFilename;
                }
                if (!File.Exists(Consts.ValidatorDirectory + Consts.PPVAFXSDFilename))
                {
                    txt += (txt == "" ? "" : "\n") + "Не найден путь к файлу схемы проверок " + Consts.ValidatorDirectory + Consts.PPVAFXSDFilename;
                }
                if (!File.Exists(Consts.ValidatorDirectory + Consts.OAFXSDFilename))
                {
                    txt += (txt == "" ? "" : "\n") + "Не найден путь к требуемому файлу со схемой " + Consts.ValidatorDirectory + Consts.OAFXSDFilename;
                }
                if (!File.Exists(Consts.ValidatorDirectory + Consts.AFXSDFilename))
                {
                    txt += (txt == "" ? "" : "\n") + "Не найден путь к требуемому файлу со схемой " + Consts.ValidatorDirectory + Consts.AFXSDFilename;
                }
                if (!File.Exists(Consts.ValidatorDirectory + Consts.UTXSDFilename))
                {
                    txt += (txt == "" ? "" : "\n") + "Не найден путь к требуемому файлу со схемой " + Consts.ValidatorDirectory + Consts.UTXSDFilename;
                }
                // An empty txt means every required file was found.
                if (txt != "")
                {
                    throw new Exception(txt);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Loads config.xml from the validator directory. A path from -ua replaces the configured
        /// assembly path, and AssemblyFile is then looked up inside whichever path is in effect.
        /// </summary>
        private void LoadConfig()
        {
            _cfg = Config.Load(Consts.ValidatorDirectory + Consts.ConfigFilename);
            if (_customAssemblyPath != null)
            {
                // Only one trailing backslash is removed. For example, "asm\" becomes "asm", which
                // matches the backslash inserted later when paths are joined.
                if (_customAssemblyPath.EndsWith("\\"))
                {
                    _customAssemblyPath = _customAssemblyPath.Remove(_customAssemblyPath.Length - 1);
                }
                // A custom path that does not exist stops Init at once with a message naming the
                // -ua flag.
                if (!Directory.Exists(_customAssemblyPath))
                {
                    throw new Exception(string.Format("Не найден каталог сборки ({0}), установленный флагом -ua", _customAssemblyPath));
                }
                _cfg.AssemblyPath = _customAssemblyPath;
            }
            _cfg.AssemblyFile = FindAssemblyFile(_cfg.AssemblyPath);
        }

        /// <summary>
        /// Returns the assembly file path, or an empty string when the directory is missing or
        /// holds no candidate.
        /// </summary>
        private string FindAssemblyFile(string assemblyPath)
        {
            string name = string.Empty;
            if (Directory.Exists(assemblyPath))
            {
                // Only the top directory is searched. The pattern is a fixed prefix followed by an
                // eight-character field and a GUID-shaped 8-4-4-4-12 name, each ? matching exactly
                // one character.
                var names = Directory.GetFiles(assemblyPath, "EVVIZO_НМП_????????_????????-????-????-????-????????????.xml", SearchOption.TopDirectoryOnly);
                if (names.Length > 0)
                {
                    // When several files match, the first entry returned by Directory.GetFiles is
                    // used.
                    name = names[0];
                }
                else if (File.Exists(Path.Combine(assemblyPath, "config.xml")))
                {
                    // Fallback when no file matches the pattern.
                    name = Path.Combine(assemblyPath, "config.xml");
                }
            }
            return name;
        }
        /// <summary>
        /// Requires a successful PerfomValidation, which sets _fname, _checks, _valXsdSchemas and,
        /// on the DOM path, _valFile. XSD failure stops before any XQuery rule runs, and the
        /// results are written into the module before either exception is thrown.
        /// </summary>
        public void Validate()
        {
            NLogger.Log.Info(string.Format("Валидация ПФ {0}", _fname));
            try
            {
                FileInfo fi = new FileInfo(_fname);
                List<string> xsdErrors = null;
                // Проверка файла на соответствие схеме
                if (_isNeedErrorLineNumber)
                {
                    // DOM path. The ValFile loaded in PerfomValidation is validated in memory,
                    // with the extra check that the root namespace equals a schema target
                    // namespace.
                    _valFile.LoadSchemas(_valXsdSchemas);
                    _valFile.IsCheckXsdTargetNSEqualToRootNS = true;
                    NLogger.Log.Info(string.Format("Валидация ПФ {0} по XSD-схеме", _fname));
                    long idXsdValidatingValFile = Benchmark.Start("", "XsdValidatingValFile");
                    _valFile.Validate();
                    Benchmark.Stop(idXsdValidatingValFile, "XsdValidatingValFile");
                    xsdErrors = _valFile.XsdErrors;
                    // The context gets the loaded ValFile here and null on the other path.
                    _ctx.ValFile = _valFile;
                }
                else
                {
                    // Streaming path. The schemas are compiled from their files, and the file is
                    // validated straight from disk.
                    XmlSchemaSet schemaSet = XmlFile.LoadSchemasFromFiles(_valXsdSchemas);
                    NLogger.Log.Info(string.Format("Валидация ПФ {0} по XSD-схеме", _fname));
                    long idXsdValidatingValFile = Benchmark.Start("", "XsdValidatingValFile");
                    xsdErrors = XmlFile.ValidateFile(_fname, schemaSet);
                    // Adds the namespace check that the DOM path turns on through
                    // IsCheckXsdTargetNSEqualToRootNS.
                    xsdErrors.AddRange(XmlFile.CheckXsdTargetNSEqualToRootNS(_fname, schemaSet));
                    Benchmark.Stop(idXsdValidatingValFile, "XsdValidatingValFile");
                    _ctx.ValFile = null;
                }
                if (xsdErrors.Count > 0)
                {
                    // On XSD failure the protocol file name is reset to the default, replacing any
                    // name parts set by LoadSUPP.
                    _validateProtocol.ValidateProtocolFilename = ValidateProtocolFilename.GetDefaultValidateProtocolFilename();
                    _endMessage += (_endMessage != "" ? "\n" : "") + "Внимание! Файл " + fi.Name + " не прошел валидацию по схеме!";
                    ValidateResults results = new ValidateResults("Проверка файла на соответствие xsd-схеме");
                    foreach (string errMess in xsdErrors)
                    {
                        // Empty error strings are skipped, so the protocol holds one failure
                        // result per non-empty message, each with code АФ.СХ.1.1 and value "50".
                        if (!string.IsNullOrEmpty(errMess))
                        {
                            results.AddResult(new ValidateResult("АФ.СХ.1.1", errMess, "50", null, null, null, null));
                        }
                    }
                    _ctx.ValidateFile.AddResult(results);
                    _ctx.ValidateFile.DateEnd = DateTime.Now;
                    // The file and module are recorded here because the throw below skips the
                    // recording at the end of the method. The ExistsModule check keeps the module
                    // from being added twice.
                    _module.AddFile(_ctx.ValidateFile);
                    if (!_validateProtocol.ExistsModule(_module))
                    {
                        _validateProtocol.AddModule(_module);
                    }
                    // The header goes in after the results were recorded, so it appears only in
                    // the exception text and not in the protocol.
                    xsdErrors.Insert(0, "Ошибка при проверке файла " + fi.Name + " на соответствие XSD-схеме:");
                    throw new ValidatorException(string.Join("\n", xsdErrors));
                }
                else
                {
                    // A pass result with value "00" is written only when OnlyErrors is off.
                    if (!_onlyErrors)
                    {
                        ValidateResults results = new ValidateResults("Проверка файла на соответствие xsd-схеме");
                        results.AddResult(new ValidateResult("АФ.СХ.1.1", "Файл соответствует xsd-схеме", "00", null, null, null, null));
                        _ctx.ValidateFile.AddResult(results);
                    }
                }
                NLogger.Log.Info(string.Format("Валидация ПФ {0} по правилам проверок XQuery", _fname));
                long idXQueryValidatingValFile = Benchmark.Start("", "XQueryValidatingValFile");
                // Rule sets run one after another in the order PerfomValidation built them.
                for (int i = 0; i < _checks.Count; i++)
                {
                    XQueryValidate(_checks[i]);
                }
                Benchmark.Stop(idXQueryValidatingValFile, "XQueryValidatingValFile");
                _ctx.ValidateFile.DateEnd = DateTime.Now;
                _module.AddFile(_ctx.ValidateFile);
                // FillSystemInfo receives the list by reference. The protocol is then given
                // _sysInfo as it stands after that call.
                _ctx.FillSystemInfo(ref _sysInfo);
                // Only the file name parts of XPath type are passed on for the context to fill;
                // string, date and GUID parts are left out.
                _ctx.FillValidateProtocolFilenameXPathParts(_validateProtocol.ValidateProtocolFilename.ValidateProtocolFilenameParts.Where(p => p.ValidateProtocolFilenamePartType == EnumValidateProtocolFilenamePartType.XPath));
                _validateProtocol.SystemInfo = _sysInfo;
                if (!_validateProtocol.ExistsModule(_module))
                {
                    _validateProtocol.AddModule(_module);
                }
                // XQuery errors are thrown only after the module, system info and file name parts
                // are already stored, so the protocol still holds this file's results.
                if (_ctx.HasXQueryErrors)
                {
                    _ctx.XQueryErrors.Insert(0, "Ошибки при валидации файла " + fi.Name + ":\n");
                    throw new ValidatorException(_ctx.XQueryErrors.ToString());
                }
            }
            catch (Exception ex)
            {
                // Whatever failed, the module is registered with the protocol once before the
                // exception leaves.
                if (!_validateProtocol.ExistsModule(_module))
                {
                    _validateProtocol.AddModule(_module);
                }
                throw ex;
            }
        }

        /// <summary>
        /// Exceptions thrown inside StartValidate do not reach the catch below, because
        /// EndValidation catches them. Only a failure in BeginInvoke itself is rethrown from here.
        /// </summary>
        private void XQueryValidate(Checks checks)
        {
            try
            {
                _ctx.Checks = checks;
                StartValidationDelegate startValidationDelegate = new StartValidationDelegate(_ctx.StartValidate);
                AsyncCallback cb = EndValidation;
                // Each rule file runs through the shared context, and the assignment above
                // overwrites its single Checks field before every run. StartValidate runs on a
                // thread-pool thread, but the caller waits here until it completes and then runs
                // the callback itself, so the flags that EndValidation sets are in place before the
                // next rule file. This keeps the checks strictly one at a time, in the order of
                // _checks, so two runs never see the same Checks field change under them.
                IAsyncResult ar = startValidationDelegate.BeginInvoke(null, _ctx);
                ar.AsyncWaitHandle.WaitOne();
                // The callback is run by hand on this thread after the wait, not by the
                // asynchronous call.
                cb(ar);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Completes one rule-set run. A failure inside it does not stop Validate from going on to
        /// the next Checks set.
        /// </summary>
        private void EndValidation(IAsyncResult result)
        {
            try
            {
                AsyncResult asyncResult = (AsyncResult)result;
                StartValidationDelegate del = (StartValidationDelegate)asyncResult.AsyncDelegate;
                // EndInvoke rethrows any exception raised inside StartValidate on the worker
                // thread.
                del.EndInvoke(asyncResult);
            }
            catch (Exception e)
            {
                // After a system error in any rule set, protocol saving is turned off for the rest
                // of this Validator's life, because nothing here sets the flag back.
                _needSaveProtocol = false;
                Console.WriteLine("Системная ошибка модуля проверки правил: " + e.Message);
                // The system-error note is set only when no other end message exists, so earlier
                // messages are not overwritten.
                if (_endMessage == "")
                {
                    _endMessage = "Есть системная ошибка правил, УПП не сформирован!";
                }
            }
        }

        /// <summary>
        /// Requires Init, since it reads _assembly. Each call builds a fresh context holding the
        /// configuration and assembly parameters.
        /// </summary>
        public void CreateContext()
        {
            try
            {
                _version = _assembly.NMP.Version.Number;
                _ctx = CreateContextInternal();
                _ctx.Cfg = _cfg;
                _ctx.AssemblyParams = _assembly;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Reads attributes of the root element only and returns true with the URI of its
        /// unprefixed xmlns attribute. For example, a root carrying xmlns="U1" and xmlns:a="U2"
        /// returns true and "U1", because the prefixed declaration has the Name "xmlns:a".
        /// </summary>
        private bool CheckExistDefaultNS(out string ns)
        {
            bool rez = false;
            ns = "";
            // MoveToContent below skips the XML declaration, comments and whitespace, so the
            // reader sits on the root element.
            XmlReader xr = XmlReader.Create(_fname);
            xr.MoveToContent();
            if (xr.HasAttributes)
            {
                while (xr.MoveToNextAttribute())
                {
                    if (xr.Name == "xmlns")
                    {
                        rez = true;
                        ns = xr.Value;
                        break;
                    }
                }
            }
            else
            {
                rez = false;
            }
            xr.Close();

            return rez;
        }
        /// <summary>
        /// Fills rootAllNamespaces with prefix-to-URI pairs from the prefixed declarations on the
        /// root, and returns the default namespace through ns. For example, a root with xmlns="A"
        /// and xmlns:p="B" yields {p: B}, "A" and true.
        /// </summary>
        private bool CheckExistDefaultNSAndGetRootAllNamespaces(out string ns, Dictionary<string, string> rootAllNamespaces)
        {
            // The dictionary is emptied first, so earlier contents never survive. Declarations on
            // descendants of the root are not read.
            rootAllNamespaces.Clear();
            bool rez = false;
            ns = "";
            XmlReader xr = XmlReader.Create(_fname);
            try
            {
                xr.MoveToContent();
                if (xr.HasAttributes)
                {
                    while (xr.MoveToNextAttribute())
                    {
                        // For a prefixed declaration such as xmlns:p, Prefix is "xmlns" and
                        // LocalName is the declared prefix "p". The continue keeps it out of the
                        // default-namespace test.
                        if (xr.Prefix == "xmlns")
                        {
                            rootAllNamespaces.Add(xr.LocalName, xr.Value);
                            continue;
                        }
                        // The unprefixed xmlns attribute is the default declaration. Without a
                        // break, the loop goes on collecting prefixed declarations that follow it.
                        if (string.IsNullOrEmpty(xr.Prefix) && xr.Name == "xmlns")
                        {
                            rez = true;
                            ns = xr.Value;
                        }
                    }
                }
                else
                {
                    rez = false;
                }
            }
            finally
            {
                // Also closed when the file breaks before its root element.
                xr.Close();
            }

            return rez;
        }
        /// <summary>
        /// Drops each database named in _dbList and then empties the list. An empty list does
        /// nothing.
        /// </summary>
        public void DropDB()
        {
            if (_dbList.Count > 0)
            {
                foreach (string dbName in _dbList)
                {
                    // If an Execute call throws, the loop stops and the remaining names stay in
                    // the list.
                    _BaseXSession.Execute("drop db " + dbName);
                }
                _dbList.Clear();
            }
        }
        /// <summary>
        /// Creates a database named by Utils.GetDBName from the file name and adds the file to it
        /// by full path. PerfomValidation derives the same name for _dbList and for db:open in its
        /// queries.
        /// </summary>
        public void CreateDB(FileInfo fi)
        {
            _BaseXSession.Execute("create db " + Utils.GetDBName(fi.Name));
            _BaseXSession.Execute("add " + fi.FullName);
        }
        /// <summary>
        /// Requires Init, which creates _KAFFile and sets _isKSAF. The document loaded here is what
        /// PerfomValidation later searches for definitions.
        /// </summary>
        public void LoadKAF()
        {
            // A backslash is inserted only when AssemblyPath lacks a trailing one. For example,
            // "asm" and "k.xml" give "asm\k.xml".
            FileInfo fileInfo = new FileInfo(_cfg.AssemblyPath + (_cfg.AssemblyPath.EndsWith("\\") ? "" : "\\") + (_isKSAF ? _assembly.NMP.KSAF.XmlFile : _assembly.NMP.KAF.XmlFile));
            NLogger.Log.Info(string.Format("Загрузка КАФ {0}", fileInfo.FullName));
            _KAFFile.IsCheckXsd = true;
            _KAFFile.IsCheckXsdTargetNSEqualToRootNS = true;
            // Loading validates against the XSD and also requires the root namespace to equal a
            // schema target namespace.
            _KAFFile.LoadWithValidation(fileInfo.FullName, false);
            if (_KAFFile.HasXsdErrors)
            {
                _KAFFile.XsdErrors.Insert(0, "Ошибка при проверке файла " + fileInfo.Name + " на соответствие XSD-схеме:");
                _endMessage += (_endMessage != "" ? "\n" : "") + "Внимание! Файл " + fileInfo.Name + " не прошел валидацию по схеме!\n";
                // The mismatch notice sits between two rulers of 90 dashes and names both the
                // validator version and the assembly version.
                _endMessage += string.Format("{0}\n- Версия модуля проверки {1} не соответствует версии альбома форматов ИО EVVIZO {2}\n{3}", new string('-', 90), _validatorVersion, _version, new string('-', 90));
                throw new Exception(string.Join("\n", _KAFFile.XsdErrors));
            }
        }
        /// <summary>
        /// Prepares text for use inside a single-quoted XQuery literal. A null value gives an empty
        /// string, so the literal becomes ''.
        /// </summary>
        private static string EscapeXQueryString(string value)
        {
            return value == null ? "" : value.Replace("&", "&amp;").Replace("'", "''");
        }
        /// <summary>
        /// Prepares everything Validate needs for one file: the per-file state, the BaseX database,
        /// the document type, the variables, the rule sets, the protocol settings and the XSD list.
        /// A file whose type is not found, or whose required files are missing, ends with an
        /// exception after its results are recorded.
        /// </summary>
        public void PerfomValidation(string validateFileName)
        {
            NLogger.Log.Info("Подготовка к валидации");
            try
            {
                // Per-file state is reset first. Without this, a second file would mix in the
                // previous file's checks, and Dictionary.Add would throw on variable names seen
                // before.
                _ctx.OnlyErrors = _onlyErrors;
                _ctx.DefaultNamespace = null;
                _ctx.Namespaces = null;
                _externalVariables.Clear();
                _loadFileVariables.Clear();
                _rootVariables.Clear();
                _variables.Clear();
                _checks.Clear();
                _fname = validateFileName;
                _scriptNamespaces.Clear();
                _prefixTable.Clear();
                _nsUPP.Clear();
                // A new list is created instead of clearing the old one, because the previous list
                // may already be held by the protocol through its SystemInfo, set in Validate.
                _sysInfo = new List<Element>();
                // With SingleProtocol off, each file gets a new module. With it on, a module is
                // created only when none exists yet.
                _valFile = null;
                if (!_singleProtocol || _module == null)
                {
                    _module = new ValidateModule("Модуль проверки версии " + Utils.GetVersion() + ", Альбом форматов версии " + _version);
                }

                _defaultNamespace = new Dictionary<string, string>();
                List<string> notExistsFiles = new List<string>();
                string root_ns = "";
                FileInfo fileInfo = new FileInfo(_fname);

                // The protocol goes to the checked file's directory when CurrentPath is set. A
                // custom path checked afterwards overrides that.
                if (_currentPath)
                {
                    _cfg.ProtocolPath = fileInfo.DirectoryName;
                }
                // A custom protocol directory must already exist; it is not created here.
                if (_customProtocolPath != null)
                {
                    if (!Directory.Exists(_customProtocolPath))
                    {
                        throw new Exception(string.Format("Не найден каталог ({0}) для сохранения файла протокола проверок, установленный флагом -up", _customProtocolPath));
                    }
                    _cfg.ProtocolPath = _customProtocolPath;
                }
                // The context gets the file path and a new ValidateFile stamped with the start
                // time. Every result below is added to that ValidateFile.
                _ctx.ValidatingFile = _fname;
                _ctx.CreateValidateFile(fileInfo.Name);
                _ctx.ValidateFile.DateBegin = DateTime.Now;
                string dbName = Utils.GetDBName(fileInfo.Name);
                // The name is listed before the database exists, so DropDB also tries to drop it
                // when CreateDB fails.
                _dbList.Add(dbName);
                // Определить необходимо ли выводить номер ошибочной строки
                string isNeedErrorLineNumberMessage = SetIsNeedErrorLineNumber(fileInfo);
                // The reason message is printed to the console only when line numbers are off, and
                // it is logged in both cases.
                if (!_isNeedErrorLineNumber)
                {
                    Console.WriteLine(isNeedErrorLineNumberMessage);
                }

                _ctx.IsNeedErrorLineNumber = _isNeedErrorLineNumber;
                // DOM path. The file is parsed into a ValFile, and a parse failure is recorded as
                // a well-formedness failure with value "50".
                if (_isNeedErrorLineNumber)
                {
                    // Загрузка проверяемого файла
                    _valFile = new ValFile(this);
                    try
                    {
                        NLogger.Log.Info(string.Format("Загрузка ПФ {0} в XMLDOM", fileInfo.FullName));
                        long idLoadingValFile = Benchmark.Start(fileInfo.Name, "LoadingValFile");
                        // Loading here is what detects a malformed file on this path, so the later
                        // BaseX load does not need to report it.
                        _valFile.Load(_fname, true);
                        Benchmark.Stop(idLoadingValFile, "LoadingValFile");
                    }
                    catch (XmlException e)
                    {
                        ValidateResults results = new ValidateResults("Проверка файла на well-formed");
                        results.AddResult(new ValidateResult("АФ.КСФ.1.1", e.Message, "50", null, null, null, null));
                        _ctx.ValidateFile.AddResult(results);
                        // A ValidatorException carrying the parse message is thrown after the
                        // result is recorded. The outer catch then stamps the end time and records
                        // the file.
                        throw new ValidatorException(e.Message, e.InnerException);
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    if (!_onlyErrors)
                    {
                        ValidateResults results = new ValidateResults("Проверка файла на well-formed");
                        results.AddResult(new ValidateResult("АФ.КСФ.1.1", "Структура файла не нарушена", "00", null, null, null, null));
                        _ctx.ValidateFile.AddResult(results);
                    }
                    // The root's default namespace gets the prefix "ns1". Other in-scope
                    // namespaces are copied only when both prefix and URI are non-empty, the URI
                    // differs from the root namespace, and the prefix is not xml.
                    _valFile.CheckNotExistDefaultNS();
                    root_ns = _valFile.DefaultNS;
                    _defaultNamespace.Add(root_ns, "ns1");
                    // For example, a scope holding "" to A, "p" to B and "q" to A copies only p to
                    // B, because q points to the root namespace.
                    IDictionary<string, string> ns = _valFile.Xnm.GetNamespacesInScope(XmlNamespaceScope.ExcludeXml);
                    foreach (string prefix in ns.Keys)
                    {
                        string uri = ns[prefix];
                        if (uri != root_ns && !string.IsNullOrEmpty(uri) && !string.IsNullOrEmpty(prefix) && prefix != "xml")
                        {
                            _scriptNamespaces.Add(prefix, uri);
                        }
                    }
                }
                else
                {
                    // Streaming path. Only the root element is read, and a root without a default
                    // namespace stops preparation.
                    if (!CheckExistDefaultNSAndGetRootAllNamespaces(out root_ns, _scriptNamespaces))
                    {
                        throw new Exception(string.Format("В файле ({0}) отсутствует пространство имен по умолчанию", fileInfo.FullName));
                    }
                    _defaultNamespace.Add(root_ns, "ns1");
                }
                // Загрузка проверяемого файла в BaseX
                NLogger.Log.Info(string.Format("Загрузка ПФ {0} в BaseX", fileInfo.FullName));
                // BaseX parses the whole file here. On the streaming path this is the first full
                // read, so its errors count as well-formedness failures.
                long idLoadingBaseXValFile = Benchmark.Start("", "LoadingBaseXValFile");
                try
                {
                    CreateDB(fileInfo);
                }
                catch (IOException ex)
                {
                    // On the DOM path the file has already parsed, so an IOException from BaseX is
                    // rethrown as is, without a protocol result.
                    if (_isNeedErrorLineNumber)
                    {
                        throw ex;
                    }
                    ValidateResults results = new ValidateResults("Проверка файла на well-formed");
                    results.AddResult(new ValidateResult("АФ.КСФ.1.1", ex.Message, "50", null, null, null, null));
                    _ctx.ValidateFile.AddResult(results);
                    throw new ValidatorException(ex.Message, ex.InnerException);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                // The well-formedness pass is recorded here for the streaming path only, because
                // only here has the file been fully parsed.
                if (!_isNeedErrorLineNumber && !_onlyErrors)
                {
                    ValidateResults results = new ValidateResults("Проверка файла на well-formed");
                    results.AddResult(new ValidateResult("АФ.КСФ.1.1", "Структура файла не нарушена", "00", null, null, null, null));
                    _ctx.ValidateFile.AddResult(results);
                }
                Benchmark.Stop(idLoadingBaseXValFile, "LoadingBaseXValFile");
                // Removes the assembly schema that Init placed in _xsdSchemas.
                _xsdSchemas.Clear();
                // По документу, который в КАФ
                XPathNavigator kafNav = _KAFFile.XDoc.CreateNavigator();
                // Each definition from the KAF file is tried in document order, and its text is an
                // XQuery expression evaluated against the checked file's database.
                XPathNodeIterator defineDocs = kafNav.Select(EnumExpressions.DefineDoc, _KAFFile.Xnm);
                NLogger.Log.Info(string.Format("Поиск типа документа по ОпределениеДокумента из КАФ"));
                bool isFounded = false;
                // Both prologue strings are XQuery string literals in single quotes. Inside them,
                // & starts a character reference and a quote is written twice. For example, a'b&c
                // becomes 'a''b&amp;c'.
                string sDefNamespace = "declare default element namespace '" + EscapeXQueryString(root_ns) + "';\n";
                // The query text is the default-namespace declaration, then the $root variable,
                // then the definition. For example, root_ns A and dbName d1 give declare default
                // element namespace 'A'; then declare variable $root := db:open('d1');, each on
                // its own line, followed by the expression.
                string rootDB = "declare variable $root := db:open('" + EscapeXQueryString(dbName) + "');\n";
                while (defineDocs.MoveNext())
                {
                    long idQueryDefineDoc = Benchmark.Start(defineDocs.Current.Value, "DefineDocValFile");
                    Query q = _BaseXSession.Query(sDefNamespace + rootDB + defineDocs.Current.Value);
                    try
                    {
                        if (q.More())
                        {
                            // Only the first item is read. Convert.ToBoolean accepts "true" or
                            // "false" in any letter case and throws FormatException for other
                            // text; an empty result leaves isFounded false.
                            isFounded = Convert.ToBoolean(q.Next());
                        }
                    }
                    finally
                    {
                        // The query is closed on the session even when it fails.
                        q.Close();
                    }
                    Benchmark.Stop(idQueryDefineDoc, "DefineDocValFile");
                    // The first definition that matches wins, and the break below skips the rest.
                    if (isFounded)
                    {
                        // The CodeDoc node must exist under the definition node, because .Value is
                        // read from the result without a null check.
                        _codeForm = defineDocs.Current.SelectSingleNode(EnumExpressions.CodeDoc, _KAFFile.Xnm).Value;
                        _validateProtocol.CodeForm = _codeForm;
                        NLogger.Log.Trace(string.Format("Нашли тип документа по ОпределениеДокумента из КАФ = ({0})", _codeForm));

                        // Moves from the document-definition node up to its parent. The script,
                        // SUPP and XSD selects below are written relative to that parent. The
                        // iterator's position no longer matters afterwards, because the loop ends
                        // with the break after the XSD list below.
                        defineDocs.Current.MoveToParent();
                        long idPrepareChecks = Benchmark.Start("", "PrepareChecks");

                        // Each script file listed for the found document is loaded in turn.
                        // Missing scripts are collected in notExistsFiles instead of throwing at
                        // once.
                        XPathNodeIterator it1 = defineDocs.Current.Select(EnumExpressions.ScriptFile, _KAFFile.Xnm);
                        while (it1.MoveNext())
                        {
                            if (!File.Exists(_cfg.AssemblyPath + it1.Current.Value))
                            {
                                notExistsFiles.Add(_cfg.AssemblyPath + it1.Current.Value);
                            }
                            else
                            {
                                // Namespaces are cleared for every script, so the namespaces given
                                // to the context come from the last script loaded, not from the
                                // checked file's root.
                                _defaultNamespace.Clear();
                                _scriptNamespaces.Clear();
                                NLogger.Log.Trace(string.Format("Загрузка сценария {0}", _cfg.AssemblyPath + it1.Current.Value));
                                SPAFFile spaFile = new SPAFFile(this);
                                spaFile.IsCheckXsd = true;
                                spaFile.IsCheckXsdTargetNSEqualToRootNS = true;
                                // A script that fails its schema stops preparation with its XSD
                                // errors and adds a version-mismatch notice to the end message.
                                spaFile.LoadWithValidation(_cfg.AssemblyPath + it1.Current.Value, false);
                                if (spaFile.HasXsdErrors)
                                {
                                    spaFile.XsdErrors.Insert(0, "Ошибка при проверке файла " + it1.Current.Value + " на соответствие XSD-схеме:");
                                    _endMessage += (_endMessage != "" ? "\n" : "") + "Внимание! Файл " + it1.Current.Value + " не прошел валидацию по схеме!\n";
                                    _endMessage += string.Format("{0}\n- Версия модуля проверки {1} не соответствует версии альбома форматов ИО EVVIZO {2}\n{3}", new string('-', 90), _validatorVersion, _version, new string('-', 90));
                                    throw new Exception(string.Join("\n", spaFile.XsdErrors));
                                }
                                XPathNavigator nav = spaFile.XDoc.CreateNavigator();
                                // Переменные
                                NLogger.Log.Trace(string.Format("Заполнение переменных из сценария {0}", spaFile.Filename));
                                // Variables from all scripts go into the same maps, which are not
                                // cleared between scripts. The same variable name in two scripts
                                // makes Dictionary.Add throw.
                                XPathNodeIterator it = nav.Select(EnumExpressions.Variables, spaFile.Xnm);
                                while (it.MoveNext())
                                {
                                    // The library schema is loaded again for each variable node,
                                    // and it validates every file that a load-file variable points
                                    // to.
                                    XmlSchemaSet libSchema = XmlFile.LoadSchemasFromFiles(new List<string>() { Consts.ValidatorDirectory + Consts.KVAFXSDFilename });
                                    // A variable counts as a kind when the matching attribute is
                                    // present and non-empty. When several are set, external wins,
                                    // then load-file, then root element, then plain.
                                    bool isExternal = it.Current.GetAttribute(Attributes.External, string.Empty) != "";
                                    bool isRootElement = it.Current.GetAttribute(Attributes.RootElement, string.Empty) != "";
                                    bool isLoadFile = it.Current.GetAttribute(Attributes.LoadFile, string.Empty) != "";
                                    string scriptName = it.Current.GetAttribute(Attributes.Name, string.Empty);
                                    // Each value node carries a check ID, and Convert.ToInt32
                                    // throws on a non-numeric ID. A repeated ID within one
                                    // variable makes Dictionary.Add throw.
                                    XPathNodeIterator variableValues = it.Current.Select(EnumExpressions.VariableValue, spaFile.Xnm);
                                    Dictionary<int, string> dExternal = new Dictionary<int, string>();
                                    Dictionary<int, string> dLoadFile = new Dictionary<int, string>();
                                    Dictionary<int, string> dRoot = new Dictionary<int, string>();

                                    Dictionary<int, string> dVariables = new Dictionary<int, string>();
                                    while (variableValues.MoveNext())
                                    {
                                        if (isExternal)
                                        {
                                            dExternal.Add(Convert.ToInt32(variableValues.Current.GetAttribute(Attributes.CheckID, string.Empty)), scriptName);
                                        }
                                        else if (isLoadFile)
                                        {
                                            // The Declaration text of a load-file variable is a
                                            // path relative to AssemblyPath.
                                            string fname = variableValues.Current.SelectSingleNode(EnumExpressions.Declaration, spaFile.Xnm).Value;
                                            if (!File.Exists(_cfg.AssemblyPath + fname))
                                            {
                                                notExistsFiles.Add(_cfg.AssemblyPath + fname);
                                            }
                                            else
                                            {
                                                // A load-file target must pass the library schema
                                                // and the namespace check before it is loaded into
                                                // its own database.
                                                List<string> xsdErrors = XmlFile.ValidateFile(_cfg.AssemblyPath + fname, libSchema);
                                                xsdErrors.AddRange(XmlFile.CheckXsdTargetNSEqualToRootNS(_cfg.AssemblyPath + fname, libSchema));
                                                if (xsdErrors.Count > 0)
                                                {
                                                    xsdErrors.Insert(0, "Ошибка при проверке файла " + fname + " на соответствие XSD-схеме:");
                                                    _endMessage += (_endMessage != "" ? "\n" : "") + "Внимание! Файл " + fname + " не прошел валидацию по схеме!\n";
                                                    _endMessage += string.Format("{0}\n- Версия модуля проверки {1} не соответствует версии альбома форматов ИО EVVIZO {2}\n{3}", new string('-', 90), _validatorVersion, _version, new string('-', 90));
                                                    throw new Exception(string.Join("\n", xsdErrors));
                                                }
                                                // The loaded file gets its own database, named from
                                                // the variable name without its first character. The
                                                // same database name is put into _dbList so DropDB
                                                // removes it with the others.
                                                _BaseXSession.Execute("create db " + Utils.GetDBName(scriptName.Substring(1)));
                                                _BaseXSession.Execute("add " + _cfg.AssemblyPath + fname);
                                                _dbList.Add(Utils.GetDBName(scriptName.Substring(1)));
                                            }
                                            // The entry is recorded even when the file is missing,
                                            // so the missing file is reported later in the list
                                            // and not as an unknown variable.
                                            dLoadFile.Add(Convert.ToInt32(variableValues.Current.GetAttribute(Attributes.CheckID, string.Empty)), scriptName);
                                        }
                                        else if (isRootElement)
                                        {
                                            // The stored value joins the name and the Type
                                            // attribute. For example, $doc with Type element(Doc)
                                            // gives "$doc as element(Doc)".
                                            dRoot.Add(Convert.ToInt32(variableValues.Current.GetAttribute(Attributes.CheckID, string.Empty)), scriptName + " as " + it.Current.GetAttribute(Attributes.Type, string.Empty));
                                        }
                                        else
                                        {
                                            // Plain variables store the text of their declaration
                                            // for each check ID.
                                            dVariables.Add(Convert.ToInt32(variableValues.Current.GetAttribute(Attributes.CheckID, string.Empty)), variableValues.Current.SelectSingleNode(EnumExpressions.Declaration, spaFile.Xnm).Value);
                                        }
                                    }
                                    if (isExternal)
                                    {
                                        _externalVariables.Add(scriptName, dExternal);
                                    }
                                    else if (isLoadFile)
                                    {
                                        _loadFileVariables.Add(scriptName, dLoadFile);
                                    }
                                    else if (isRootElement)
                                    {
                                        _rootVariables.Add(scriptName, dRoot);
                                    }
                                    else
                                    {
                                        _variables.Add(scriptName, dVariables);
                                    }
                                }
                                // Корневой элемент
                                string root_element_name = "";
                                // Only the first RootDB node is used, and its text becomes the
                                // context's root element name.
                                it = nav.Select(EnumExpressions.RootDB, spaFile.Xnm);
                                if (it.MoveNext())
                                {
                                    root_element_name = it.Current.Value;
                                }
                                // An empty or missing name stops preparation.
                                if (root_element_name == "")
                                {
                                    throw new Exception("В сценарии проверок отсутствует имя корневого элемента проверяемого файла");
                                }
                                _ctx.RootElementName = root_element_name;
                                // Пространство имён
                                string sDefault = string.Empty;
                                bool isDefault = false;

                                it = nav.Select(EnumExpressions.Namespaces, spaFile.Xnm);
                                while (it.MoveNext())
                                {
                                    sDefault = it.Current.GetAttribute(Attributes.Default, string.Empty);
                                    // The Default attribute is read first as a boolean, so "true"
                                    // or "True" count. Otherwise only "1" counts; "0", an empty
                                    // value or a missing attribute make the namespace prefixed.
                                    if (!bool.TryParse(sDefault, out isDefault))
                                    {
                                        isDefault = sDefault == "1";
                                    }
                                    if (isDefault)
                                    {
                                        _defaultNamespace.Add(it.Current.Value, "ns1");
                                    }
                                    else
                                    {
                                        // A prefixed namespace is keyed by its prefix, and a
                                        // prefix repeated within a script makes Dictionary.Add
                                        // throw.
                                        _scriptNamespaces.Add(it.Current.GetAttribute(Attributes.Prefix, string.Empty), it.Current.Value);
                                    }
                                }

                                // Exactly one default namespace must be declared. Zero or more
                                // than one aborts preparation. A second default with the same URI
                                // already throws at _defaultNamespace.Add above.
                                if (_defaultNamespace.Count == 0)
                                {
                                    throw new Exception("В сценарии проверок отсутствует объявление пространства имен по умолчанию");
                                }
                                if (_defaultNamespace.Count > 1)
                                {
                                    throw new Exception("В сценарии проверок объявлено более одного пространства имен по умолчанию");
                                }
                                // The context is updated after each script, and again after the
                                // loop, so the last script's namespaces are the ones that remain.
                                _ctx.DefaultNamespace = _defaultNamespace;
                                _ctx.Namespaces = _scriptNamespaces;

                                // Проверки
                                XmlSchemaSet ppvSchema = XmlFile.LoadSchemasFromFiles(new List<string>() { Consts.ValidatorDirectory + Consts.PPVAFXSDFilename });
                                // The rule-file schema is loaded once per script. Every rule file
                                // the script references must pass it.
                                it = nav.Select(EnumExpressions.CheckScript, spaFile.Xnm);
                                while (it.MoveNext())
                                {
                                    // The CheckFile path is relative to AssemblyPath. A missing
                                    // file is collected, not thrown.
                                    string fname = it.Current.SelectSingleNode(EnumExpressions.CheckFile, spaFile.Xnm).Value;
                                    if (!File.Exists(_cfg.AssemblyPath + fname))
                                    {
                                        notExistsFiles.Add(_cfg.AssemblyPath + fname);
                                    }
                                    else
                                    {
                                        List<string> xsdErrors = XmlFile.ValidateFile(_cfg.AssemblyPath + fname, ppvSchema);
                                        xsdErrors.AddRange(XmlFile.CheckXsdTargetNSEqualToRootNS(_cfg.AssemblyPath + fname, ppvSchema));
                                        if (xsdErrors.Count > 0)
                                        {
                                            xsdErrors.Insert(0, "Ошибка при проверке файла " + fname + " на соответствие XSD-схеме:");
                                            _endMessage += (_endMessage != "" ? "\n" : "") + "Внимание! Файл " + fname + " не прошел валидацию по схеме!\n";
                                            _endMessage += string.Format("{0}\n- Версия модуля проверки {1} не соответствует версии альбома форматов ИО EVVIZO {2}\n{3}", new string('-', 90), _validatorVersion, _version, new string('-', 90));
                                            throw new Exception(string.Join("\n", xsdErrors));
                                        }
                                        // A Logged value of "0" skips building a Checks set,
                                        // although the rule file has still been schema-checked
                                        // above. A missing attribute reads as "" and counts as
                                        // included.
                                        if (it.Current.GetAttribute(Attributes.Logged, string.Empty) != "0")
                                        {
                                            /// Внешние переменные
                                            XPathNodeIterator itUsedVariables = it.Current.Select(EnumExpressions.UsedVariables, spaFile.Xnm);
                                            // Each used variable is copied into the Checks set
                                            // with its value for the given check ID. The kinds are
                                            // tried in the same order as when they were declared.
                                            Checks checks = new Checks();
                                            while (itUsedVariables.MoveNext())
                                            {
                                                string varName = itUsedVariables.Current.GetAttribute(Attributes.Name, string.Empty);
                                                int checkId = Convert.ToInt32(itUsedVariables.Current.GetAttribute(Attributes.CheckID, string.Empty));
                                                // An unknown name falls through to _variables, and a
                                                // name or check ID absent there throws
                                                // KeyNotFoundException.
                                                if (_externalVariables.ContainsKey(varName))
                                                {
                                                    checks.ExternalVariables.Add(varName, _externalVariables[varName][checkId]);
                                                }
                                                else if (_loadFileVariables.ContainsKey(varName))
                                                {
                                                    checks.LoadFileVariables.Add(varName, _loadFileVariables[varName][checkId]);
                                                }
                                                else if (_rootVariables.ContainsKey(varName))
                                                {
                                                    checks.RootVariables.Add(varName, _rootVariables[varName][checkId]);
                                                }
                                                else
                                                {
                                                    checks.Variables.Add(varName, _variables[varName][checkId]);
                                                }
                                            }
                                            /// Включение/исключение критериев
                                            XPathNodeIterator itIncludeChecks = it.Current.Select(EnumExpressions.IncludeChecks, spaFile.Xnm);
                                            // Include-check IDs are used when any exist. Otherwise
                                            // exclude-check IDs are used with include set to
                                            // false; with neither present, an empty dictionary
                                            // goes to Checks.Load with include false.
                                            bool include = true;
                                            if (itIncludeChecks.Count == 0)
                                            {
                                                include = false;
                                                itIncludeChecks = it.Current.Select(EnumExpressions.ExcludeChecks, spaFile.Xnm);
                                            }
                                            Dictionary<string, string> dIC = new Dictionary<string, string>();
                                            while (itIncludeChecks.MoveNext())
                                            {
                                                // Keys and values are the same ID text, and a
                                                // repeated ID makes Dictionary.Add throw.
                                                dIC.Add(itIncludeChecks.Current.Value, itIncludeChecks.Current.Value);
                                            }
                                            // Checks.Load receives the rule file, the ID filter,
                                            // the configuration, the assembly parameters and the
                                            // context. The finished set is then queued for
                                            // Validate.
                                            checks.Load(_cfg.AssemblyPath + fname, dIC, include, _cfg, _assembly, _ctx);
                                            _checks.Add(checks);
                                        }

                                    }

                                }
                            }
                        }
                        // Определим файл УПП
                        it1 = defineDocs.Current.Select(EnumExpressions.ScriptUPP, _KAFFile.Xnm);
                        // The document's own СУПП entry is used when present. Otherwise the
                        // default СУПП entry under the same parent is selected.
                        if (!it1.MoveNext())
                        {
                            it1 = defineDocs.Current.Select(EnumExpressions.DefaultScriptUPP, _KAFFile.Xnm);
                        }
                        // When the first select found a node, the iterator already sits on it, and
                        // the LocalName test skips a second MoveNext that would move past it.
                        // Otherwise MoveNext positions the default iterator.
                        if (it1.Current.LocalName == "СУПП" || it1.MoveNext())
                        {
                            LoadSUPP(it1, notExistsFiles);
                        }
                        else
                        {
                            throw new Exception("Для проверяемого документа не указан файл СУПП. Не найден файл СУПП по умолчанию.");
                        }
                        // The XSD list is rebuilt for the found document. Missing XSD files are
                        // collected and not added.
                        _valXsdSchemas.Clear();
                        // XSD
                        it1 = defineDocs.Current.Select(EnumExpressions.XSDDoc, _KAFFile.Xnm);
                        while (it1.MoveNext())
                        {
                            if (!File.Exists(_cfg.AssemblyPath + it1.Current.Value))
                            {
                                notExistsFiles.Add(_cfg.AssemblyPath + it1.Current.Value);
                            }
                            else
                            {
                                _valXsdSchemas.Add(_cfg.AssemblyPath + it1.Current.Value);
                            }
                        }
                        Benchmark.Stop(idPrepareChecks, "PrepareChecks");

                        // Stops the definition loop at the first matching document type.
                        break;
                    }
                }
                // Also runs when no type was found. In that case the context keeps the namespaces
                // read from the checked file's root.
                _ctx.DefaultNamespace = _defaultNamespace;
                _ctx.Namespaces = _scriptNamespaces;

                // Если не определили тип документа
                if (!isFounded)
                {
                    // Without a matching definition, a schema failure is recorded for the file
                    // with value "50", since no XSD can be chosen.
                    ValidateResults results = new ValidateResults("Проверка файла на соответствие xsd-схеме");
                    results.AddResult(new ValidateResult("АФ.СХ.1.1", string.Format("Не найдена xsd-схема для файла, либо в проверяемом файле неверно указано пространство имен по умолчанию xmlns: {0}", fileInfo.FullName), "50", null, null, null, null));
                    _ctx.ValidateFile.AddResult(results);
                    // Определение файла УПП
                    XPathNodeIterator it1 = kafNav.Select(EnumExpressions.KafDefaultScriptUPP, _KAFFile.Xnm);
                    // The KAF-wide default СУПП is still loaded so the protocol gets its
                    // namespaces, system info and file name parts before the ValidatorException
                    // below.
                    if (it1.MoveNext())
                    {
                        LoadSUPP(it1, notExistsFiles);
                    }
                    else
                    {
                        throw new Exception("Для проверяемого документа не указан файл СУПП. Не найден файл СУПП по умолчанию.");
                    }
                    throw new ValidatorException("Не найдена xsd-схема для файла, либо в проверяемом файле неверно указано пространство имен по умолчанию xmlns: " + validateFileName);
                }
                else
                {
                    // Missing files are reported only after a type was found, all in one message
                    // listing each path on a line that starts with four spaces and a dash and ends
                    // with a semicolon.
                    if (notExistsFiles.Count > 0)
                    {
                        string txt = "Не удается выполнить проверку файла: в сборке " + _cfg.AssemblyPath + " не найдены необходимые файлы:\n";
                        foreach (string notexistfile in notExistsFiles)
                        {
                            txt += "    - " + notexistfile + ";\n";
                        }
                        txt += "Возможные причины:\n";
                        txt += "    - проверяемый файл подготовлен по устаревшей схеме;\n";
                        txt += "    - указанная сборка альбома форматов не содержит описания проверяемого документа.\n";

                        throw new Exception(txt);
                    }
                }
            }
            catch (Exception ex)
            {
                // On any failure, the end time is stamped and the file is added to the module. The
                // module is then registered with the protocol once, and the exception is rethrown.
                _ctx.ValidateFile.DateEnd = DateTime.Now;
                _module.AddFile(_ctx.ValidateFile);
                if (!_validateProtocol.ExistsModule(_module))
                {
                    _validateProtocol.AddModule(_module);
                }
                throw ex;
            }
        }

        /// <summary>
        /// Loads the СУПП file named by the iterator's current node and sets the protocol's
        /// namespaces, system information and file name parts from it.
        /// </summary>
        private void LoadSUPP(XPathNodeIterator itCheck, List<string> notExistsFiles)
        {
            // A missing СУПП file is added to the missing-file list, and the method throws at
            // once.
            if (!File.Exists(_cfg.AssemblyPath + itCheck.Current.Value))
            {
                notExistsFiles.Add(_cfg.AssemblyPath + itCheck.Current.Value);
                throw new Exception("Для проверяемого документа не указан файл СУПП. Не найден файл СУПП по умолчанию.");
            }
            SUPPFile supp = new SUPPFile(this);
            supp.Load(_cfg.AssemblyPath + itCheck.Current.Value, false);
            XPathNavigator nav = supp.XDoc.CreateNavigator();
            // Пространства имён в УПП
            XPathNodeIterator it = nav.Select(EnumExpressions.ProtocolNamespace, supp.Xnm);
            // Only the first ProtocolNamespace node is read, and its text is a schema path
            // relative to AssemblyPath.
            if (it.MoveNext())
            {
                string nmpUppPath = _cfg.AssemblyPath + it.Current.Value;
                if (File.Exists(nmpUppPath))
                {
                    XmlReader r = XmlReader.Create(nmpUppPath);
                    XmlSchema schrec = XmlSchema.Read(r, r_ValidationEventHandler);
                    // The prefixes xs and xsd are skipped. For other prefixes the first URI seen
                    // is kept, so a prefix already in _nsUPP is not replaced.
                    foreach (XmlQualifiedName qn in schrec.Namespaces.ToArray())
                    {
                        if (qn.Name != "xs" && qn.Name != "xsd" && !_nsUPP.ContainsKey(qn.Name))
                        {
                            _nsUPP.Add(qn.Name, qn.Namespace);
                        }
                    }
                    r.Close();
                }
                else
                {
                    // A missing protocol schema is only recorded here; the exception comes later
                    // from PerfomValidation's missing-file report.
                    notExistsFiles.Add(nmpUppPath);
                }
            }
            _validateProtocol.ProtocolNamespaces = _nsUPP;
            // Системные элементы
            it = nav.Select(EnumExpressions.SystemInfoUPP, supp.Xnm);
            // Each system-info node needs a name, since its Value is read without a null check.
            // The prefix is set only when present, and the XPath defaults to an empty string.
            while (it.MoveNext())
            {
                Element el = new Element(it.Current.SelectSingleNode(EnumExpressions.ElementName, supp.Xnm).Value);
                if (it.Current.SelectSingleNode(EnumExpressions.ElementPrefix, supp.Xnm) != null)
                {
                    el.Prefix = it.Current.SelectSingleNode(EnumExpressions.ElementPrefix, supp.Xnm).Value;
                }
                el.XPath = it.Current.SelectSingleNode(EnumExpressions.ElementXPath, supp.Xnm) != null ? it.Current.SelectSingleNode(EnumExpressions.ElementXPath, supp.Xnm).Value : "";
                /// Дочерние элементы
                GetChildElements(it.Current, el, supp.Xnm);
                _sysInfo.Add(el);
            }
            // Формирование имени файла УПП
            XPathNavigator filenameNav = nav.SelectSingleNode(EnumExpressions.SUPPFilename, supp.Xnm);
            // Without a file name section the default protocol file name is used.
            if (filenameNav == null)
            {
                _validateProtocol.ValidateProtocolFilename = ValidateProtocolFilename.GetDefaultValidateProtocolFilename();
            }
            else
            {
                _validateProtocol.ValidateProtocolFilename = new ValidateProtocolFilename();
                // Each part becomes a typed piece of the name according to its element name. Other
                // element names are skipped.
                it = filenameNav.Select(EnumExpressions.SUPPFilenamePart, supp.Xnm);
                while (it.MoveNext())
                {
                    ValidateProtocolFilenamePart protocolFilenamePart = null;
                    switch (it.Current.LocalName)
                    {
                        case "Строка":
                            // A string part carries its text as both arguments. The XPath, date
                            // and GUID parts get an empty second argument, and Validate passes the
                            // XPath parts to the context to fill.
                            protocolFilenamePart = new ValidateProtocolFilenamePart(EnumValidateProtocolFilenamePartType.String, it.Current.Value, it.Current.Value);
                            break;
                        case "Путь":
                            protocolFilenamePart = new ValidateProtocolFilenamePart(EnumValidateProtocolFilenamePartType.XPath, it.Current.Value, string.Empty);
                            break;
                        case "Дата":
                            protocolFilenamePart = new ValidateProtocolFilenamePart(EnumValidateProtocolFilenamePartType.DateTime, it.Current.Value, string.Empty);
                            break;
                        case "GUID":
                            protocolFilenamePart = new ValidateProtocolFilenamePart(EnumValidateProtocolFilenamePartType.GUID, it.Current.Value, string.Empty);
                            break;
                    }
                    if (protocolFilenamePart != null)
                    {
                        _validateProtocol.ValidateProtocolFilename.ValidateProtocolFilenameParts.Add(protocolFilenamePart);
                    }
                }
                // A section with no recognised parts also falls back to the default name.
                if (_validateProtocol.ValidateProtocolFilename.ValidateProtocolFilenameParts.Count == 0)
                {
                    _validateProtocol.ValidateProtocolFilename = ValidateProtocolFilename.GetDefaultValidateProtocolFilename();
                }
            }
        }
        /// <summary>
        /// Builds the element tree depth first. Each Element child gets a name, a prefix (empty
        /// when absent) and an XPath (empty when absent), then its own children, and is then
        /// attached to el.
        /// </summary>
        private void GetChildElements(XPathNavigator xPathNavigator, Element el, XmlNamespaceManager xnm)
        {
            try
            {
                XPathNodeIterator it = xPathNavigator.Select(EnumExpressions.Element, xnm);
                while (it.MoveNext())
                {
                    Element element = new Element(it.Current.SelectSingleNode(EnumExpressions.ElementName, xnm).Value);
                    element.Prefix = it.Current.SelectSingleNode(EnumExpressions.ElementPrefix, xnm) != null ? it.Current.SelectSingleNode(EnumExpressions.ElementPrefix, xnm).Value : "";
                    element.XPath = it.Current.SelectSingleNode(EnumExpressions.ElementXPath, xnm) != null ? it.Current.SelectSingleNode(EnumExpressions.ElementXPath, xnm).Value : "";
                    /// Дочерние элементы
                    GetChildElements(it.Current, element, xnm);
                    el.AddElement(element);
                }
            }
            catch (Exception ex)
            {
                // Every level of recursion wraps the error again, so a failure three levels deep
                // carries the message prefix three times.
                throw new Exception("Ошибка получения списка элементов для системной информации УПП: " + ex.Message);
            }
        }
        /// <summary>
        /// Канонический XML
        /// </summary>
        private string GetCanonicalXML(FileInfo fName)
        {
            // The named converter runs with AssemblyPath and a single filename parameter, and its
            // output is returned as the XML text. The bare throw below rethrows the original
            // exception unchanged.
            string xmlString = "";
            try
            {
                Dictionary<string, object> par = new Dictionary<string, object>();
                par.Add("filename", fName.FullName);
                xmlString = Converter.Convert("КаноническийXML", _cfg.AssemblyPath, par);
            }
            catch
            {
                throw;
            }
            return xmlString;
        }
        /// <summary>
        /// Получить все пространства имен
        /// </summary>
        private Dictionary<string, string> GetAllNamespaces(XmlDocument xDoc)
        {
            // Maps each namespace URI to its prefix across all elements in document order, with
            // the default namespace given the prefix "".
            Dictionary<string, string> ns = new Dictionary<string, string>();
            XPathNavigator xpn = xDoc.CreateNavigator();
            while (xpn.MoveToFollowing(XPathNodeType.Element))
            {
                // Local scope returns only the declarations made on the current element, not
                // inherited ones.
                IDictionary<string, string> localNamespaces = xpn.GetNamespacesInScope(XmlNamespaceScope.Local);
                foreach (KeyValuePair<string, string> pair in localNamespaces)
                {
                    string prefix = pair.Key;
                    if (string.IsNullOrEmpty(prefix))
                    {
                        prefix = "";
                    }
                    // Keys are URIs, so the same URI declared on two elements, or under two
                    // prefixes, makes Dictionary.Add throw ArgumentException.
                    ns.Add(pair.Value, prefix);
                }
            }
            return ns;
        }

        /// <summary>
        /// Sets _isNeedErrorLineNumber from the configuration and the file size, and returns a
        /// message explaining the decision.
        /// </summary>
        private string SetIsNeedErrorLineNumber(FileInfo fileInfo)
        {
            bool functionRezult = true;
            string rez = string.Empty;
            // получим размер проверяемого файла
            long bytesLength = fileInfo.Length;
            // Переведем в удобоваримый вид (в кб, мб, гб)
            double curSize = 0.0;
            // The size is converted to the configured unit with binary multiples and three
            // decimals. For example, 1500 bytes in Кбайт gives 1.465, and 3145728 bytes in Мбайт
            // gives 3.0. An unknown unit leaves the size at 0.
            switch (_cfg.ErrorLineNumber.FileSize.Unit)
            {
                case "байт":
                    curSize = bytesLength;
                    break;
                case "Кбайт":
                    curSize = Math.Round(bytesLength / 1024.0, 3);
                    break;
                case "Мбайт":
                    curSize = Math.Round(bytesLength / 1024.0 / 1024.0, 3);
                    break;
                case "Гбайт":
                    curSize = Math.Round(bytesLength / 1024.0 / 1024.0 / 1024.0, 3);
                    break;
            }
            // Always turns line numbers on, never turns them off, and the condition compares the
            // size against the limit. An unknown type turns them on and reports the unknown value.
            switch (_cfg.ErrorLineNumber.Type)
            {
                case "Всегда":
                    functionRezult = true;
                    rez = "Вывод номера ошибочной строки ВКЛЮЧЕН - в настройках установлено Всегда включать";
                    break;
                case "Никогда":
                    functionRezult = false;
                    rez = "Вывод номера ошибочной строки ОТКЛЮЧЕН - в настройках установлено Никогда не включать";
                    break;
                case "Условие":
                    // The limit is exclusive. With a limit of 5 Мбайт, a 3.0 Мбайт file gets line
                    // numbers and a 5.0 Мбайт file does not.
                    functionRezult = curSize < _cfg.ErrorLineNumber.FileSize.Value;
                    rez = string.Format("Вывод номера ошибочной строки {0} - поскольку в настройках модуля проверки установлено условие: не определять номер ошибочной строки, если размер проверяемого файла больше или равен {1} {2}. Размер текущего проверяемого файла: {3} {4}", functionRezult ? "ВКЛЮЧЕН" : "ОТКЛЮЧЕН", _cfg.ErrorLineNumber.FileSize.Value, _cfg.ErrorLineNumber.FileSize.Unit, curSize, _cfg.ErrorLineNumber.FileSize.Unit);
                    break;
                default:
                    functionRezult = true;
                    rez = string.Format("Неизвестное значение в настройках для вывода номера ошибочной строки ({0})", _cfg.ErrorLineNumber.Type);
                    break;
            }
            // The result is stored in the field rather than returned. The returned string is only
            // the message that PerfomValidation may print.
            _isNeedErrorLineNumber = functionRezult;
            NLogger.Log.Trace(rez);
            return rez;
        }
    }
}
