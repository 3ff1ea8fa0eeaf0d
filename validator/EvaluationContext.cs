/*
 * Runs the rules of one validated file at a time in BaseX and collects their results for the
 * protocol. Callers fill the configuration, session, namespaces, Checks and file fields, then call
 * CreateValidateFile, StartValidate and the Fill methods. StartValidate builds one prolog from the
 * namespaces and from the variables and functions of Checks, and puts it in front of every check
 * query. It walks the blocks recursively and turns each returned item into one error: a path, an
 * optional expected value and object, and a line number looked up by XPath in ValFile. A query
 * that BaseX rejects is logged to XQueryErrors and skipped, and both error buffers are reset on
 * each CreateValidateFile.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using BaseXClient;
using XQueryFromScript;

namespace validator
{
    /// <summary>
    /// Контекст валидации: выполняет правила проверок текущего файла в BaseX и
    /// складывает их результаты в протокол.
    /// </summary>
    public class EvaluationContext
    {
        private Config _cfg;
        private AssemblyParams _assembly;
        private Session _session;
        /// <summary>
        /// Keyed by URI. GetLineNumber takes its first key as the ns1 namespace.
        /// </summary>
        private Dictionary<string, string> _defaultNamespace;
        private Dictionary<string, string> _namespaces;
        private string _validatingFile;
        private string _rootElementName;
        private bool _onlyErrors;
        private bool _isNeedErrorLineNumber;
        private ValFile _valFile;
        private Checks _checks;
        private StringBuilder _xmlErrors = new StringBuilder();
        private StringBuilder _xqueryErrors = new StringBuilder();
        // Не null и до первого файла: Validator отмечает его окончание и при ошибке подготовки
        private ValidateFile _validateFile = new ValidateFile("");

        public Config Cfg
        {
            get { return _cfg; }
            set { _cfg = value; }
        }
        public AssemblyParams AssemblyParams
        {
            get { return _assembly; }
            set { _assembly = value; }
        }
        public Session BaseXSession
        {
            get { return _session; }
            set { _session = value; }
        }
        /// <summary>
        /// Пространство имен по умолчанию: uri - "ns1"
        /// </summary>
        public Dictionary<string, string> DefaultNamespace
        {
            get { return _defaultNamespace; }
            set { _defaultNamespace = value; }
        }
        /// <summary>
        /// Пространства имен: префикс - uri
        /// </summary>
        public Dictionary<string, string> Namespaces
        {
            get { return _namespaces; }
            set { _namespaces = value; }
        }
        public string ValidatingFile
        {
            get { return _validatingFile; }
            set { _validatingFile = value; }
        }
        public string RootElementName
        {
            get { return _rootElementName; }
            set { _rootElementName = value; }
        }
        public bool OnlyErrors
        {
            get { return _onlyErrors; }
            set { _onlyErrors = value; }
        }
        public bool IsNeedErrorLineNumber
        {
            get { return _isNeedErrorLineNumber; }
            set { _isNeedErrorLineNumber = value; }
        }
        public ValFile ValFile
        {
            get { return _valFile; }
            set { _valFile = value; }
        }
        public Checks Checks
        {
            get { return _checks; }
            set { _checks = value; }
        }
        public StringBuilder XmlErrors
        {
            get { return _xmlErrors; }
        }
        public StringBuilder XQueryErrors
        {
            get { return _xqueryErrors; }
        }
        /// <summary>
        /// True once any check query has failed for the current file.
        /// </summary>
        public bool HasXQueryErrors
        {
            get { return _xqueryErrors.Length > 0; }
        }
        public ValidateFile ValidateFile
        {
            get { return _validateFile; }
        }

        /// <summary>
        /// Начинает результаты нового проверяемого файла; ошибки предыдущего очищаются
        /// </summary>
        public void CreateValidateFile(string name)
        {
            // Later results go to the new object; results already added stay with the previous
            // one.
            _validateFile = new ValidateFile(name);
            _xmlErrors.Clear();
            _xqueryErrors.Clear();
        }

        /// <summary>
        /// Имя базы BaseX с проверяемым файлом
        /// </summary>
        private string DBName
        {
            // Depends only on the file name, not its folder.
            get { return Utils.GetDBName(Path.GetFileName(_validatingFile)); }
        }

        /// <summary>
        /// Строковый литерал XQuery
        /// </summary>
        private static string Literal(string value)
        {
            // Doubles each quote and escapes the ampersand, which would otherwise start an entity
            // reference in an XQuery literal. For example, O'K & Co becomes 'O''K &amp; Co'.
            return "'" + value.Replace("&", "&amp;").Replace("'", "''") + "'";
        }

        /// <summary>
        /// Объявления пространств имен и базового URI для запросов
        /// </summary>
        private string NamespacesProlog()
        {
            StringBuilder sb = new StringBuilder();
            foreach (string uri in _defaultNamespace.Keys)
            {
                // Emits one default element namespace declaration for each key.
                sb.Append("declare default element namespace " + Literal(uri) + ";\n");
            }
            // The empty prefix is skipped because the default namespace is declared above.
            // Prefixes are written unquoted.
            foreach (KeyValuePair<string, string> ns in _namespaces.Where(n => n.Key != ""))
            {
                sb.Append("declare namespace " + ns.Key + " = " + Literal(ns.Value) + ";\n");
            }
            if (!string.IsNullOrEmpty(_cfg.BaseURI))
            {
                // Relative URIs in doc() calls resolve against this base URI.
                sb.Append("declare base-uri " + Literal(_cfg.BaseURI) + ";\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Пролог запросов текущих правил: пространства имен, переменные и функции
        /// </summary>
        private string ChecksProlog()
        {
            StringBuilder sb = new StringBuilder(NamespacesProlog());
            foreach (string v in _checks.RootVariables.Values)
            {
                // Each root variable is bound to the root element of the database that holds the
                // validated file. Only the variable names, the dictionary values, are used here.
                sb.Append("declare variable " + v + " := db:open(" + Literal(DBName) + ")/" + _rootElementName + ";\n");
            }
            foreach (KeyValuePair<string, string> v in _checks.LoadFileVariables)
            {
                // The database name is built from the value without its first character.
                sb.Append("declare variable " + v.Key + " := db:open(" + Literal(Utils.GetDBName(v.Value.Substring(1))) + ");\n");
            }
            foreach (string v in _checks.ExternalVariables.Keys)
            {
                // Внешняя переменная - документ классификатора из сборки ($dictFile)
                sb.Append("declare variable " + v + " := doc(" + Literal(_cfg.AssemblyPath + _assembly.NMP.DictFile) + ");\n");
            }
            foreach (KeyValuePair<string, string> v in _checks.Variables)
            {
                // The value is inserted verbatim as an XQuery expression.
                sb.Append("declare variable " + v.Key + " := " + v.Value + ";\n");
            }
            foreach (KeyValuePair<string, string> f in _checks.Functions)
            {
                // The key holds the signature and the value holds the body.
                sb.Append("declare function " + f.Key + "\n{\n" + f.Value + "\n};\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Выполняет запрос в BaseX и возвращает все элементы результата
        /// </summary>
        private List<string> Execute(string query)
        {
            List<string> items = new List<string>();
            Query q = _session.Query(query);
            try
            {
                // Drains every item. Close in finally releases the query even when More or Next
                // throws, and the exception still reaches the caller.
                while (q.More())
                {
                    items.Add(q.Next());
                }
            }
            finally
            {
                q.Close();
            }
            return items;
        }

        /// <summary>
        /// Выполняет все правила текущих Checks
        /// </summary>
        public void StartValidate()
        {
            // Built once per file and reused for every check.
            string prolog = ChecksProlog();
            foreach (CheckBlock block in _checks.Blocks)
            {
                _validateFile.AddResult(ValidateBlock(block, prolog));
            }
        }

        private ValidateResults ValidateBlock(CheckBlock block, string prolog)
        {
            // Child blocks run first and their results nest inside this block's results, which is
            // the parent-child nesting the protocol shows.
            ValidateResults results = new ValidateResults(block.Name);
            foreach (CheckBlock child in block.CheckBlocks)
            {
                results.AddResults(ValidateBlock(child, prolog));
            }
            foreach (Check check in block.Checks)
            {
                // Block ID "А.1" with check ID "2" gives "А.1.2".
                string id = block.ID + "." + check.ID;
                List<string> items;
                try
                {
                    items = Execute(prolog + check.QueryText);
                }
                catch (IOException ex)
                {
                    // The failing query is logged as "id: message" and the check is skipped, so it
                    // leaves no result. Later checks still run.
                    _xqueryErrors.Append(id + ": " + ex.Message + "\n");
                    continue;
                }
                // An empty result means the check passed. It is recorded as "00" unless only
                // errors are wanted.
                if (items.Count == 0)
                {
                    if (!_onlyErrors)
                    {
                        results.AddResult(new ValidateResult(id, check.Description, "00", null, null, null, null));
                    }
                    continue;
                }
                // Parallel lists: entry k of each one belongs to returned item k.
                List<string> lines = new List<string>(), paths = new List<string>(), expected = new List<string>(), objects = new List<string>();
                foreach (string item in items)
                {
                    string path = item;
                    string expectedValue = null, checkObject = null;
                    XElement result = ParseElement(item);
                    // A Результат element with children is a structured result. Any other element
                    // gives its text as the path, and a plain string is used as the path itself.
                    if (result != null && result.Name.LocalName == "Результат" && result.HasElements)
                    {
                        path = ChildValue(result, "ПутьДоЭлемента");
                        expectedValue = ChildValue(result, "ОжидаемоеЗначение");
                        XElement obj = result.Elements().FirstOrDefault(e => e.Name.LocalName == "Объект");
                        if (obj != null)
                        {
                            // Stored as "name|value". A missing name gives null + "|", so a value
                            // of 0 becomes "|0".
                            checkObject = ChildValue(obj, "Наименование") + "|" + ChildValue(obj, "Значение");
                        }
                    }
                    else if (result != null)
                    {
                        path = result.Value;
                    }
                    lines.Add(_isNeedErrorLineNumber ? GetLineNumber(path) : "");
                    paths.Add(path);
                    expected.Add(expectedValue);
                    objects.Add(checkObject);
                }
                // A failing check reports its configured result type, not a fixed code.
                results.AddResult(new ValidateResult(id, check.Description, check.ResultType, lines, paths, expected, objects));
            }
            return results;
        }

        /// <summary>
        /// Элемент, если строка результата - сериализованный элемент, иначе null
        /// </summary>
        private static XElement ParseElement(string item)
        {
            // Text that does not start with "<" is rejected cheaply. A parse failure also yields
            // null, so the item is then treated as a plain path.
            if (!item.TrimStart().StartsWith("<"))
            {
                return null;
            }
            try
            {
                return XElement.Parse(item);
            }
            catch (XmlException)
            {
                return null;
            }
        }

        private static string ChildValue(XElement parent, string localName)
        {
            // Matches by local name only, so any namespace is accepted.
            XElement child = parent.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
            return child == null ? null : child.Value;
        }

        /// <summary>
        /// Номер строки узла по пути в проверяемом файле; шаги без префикса получают префикс ns1
        /// </summary>
        private string GetLineNumber(string path)
        {
            try
            {
                XmlNamespaceManager xnm = new XmlNamespaceManager(new NameTable());
                foreach (KeyValuePair<string, string> ns in _valFile.Xnm.GetNamespacesInScope(XmlNamespaceScope.ExcludeXml))
                {
                    xnm.AddNamespace(ns.Key, ns.Value);
                }
                // Unprefixed steps must be qualified with ns1 because XPath 1.0 treats an
                // unprefixed name as having no namespace.
                xnm.AddNamespace("ns1", _defaultNamespace.Keys.First());
                // Steps that are empty, already prefixed, or start with a non-letter (such as @ or
                // ..) are kept. For example, СВЕД/Сотрудник[2] becomes ns1:СВЕД/ns1:Сотрудник[2].
                string xpath = string.Join("/", path.Split('/').Select(s => s == "" || s.Contains(":") || !char.IsLetter(s[0]) ? s : "ns1:" + s));
                // A path that evaluates to a number or string fails the cast; that exception, like
                // any other, gives "". A path that selects nothing also gives "".
                IXmlLineInfo node = ((IEnumerable)_valFile.XDoc.XPathEvaluate(xpath, xnm)).OfType<IXmlLineInfo>().FirstOrDefault();
                return node == null ? "" : node.LineNumber.ToString();
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Строка первого узла, который выбирает путь в проверяемом файле, или null
        /// </summary>
        private string SelectValue(string path)
        {
            // Returns the string of the first selected node, or null for an empty result. Query
            // errors are not caught here.
            return Execute(NamespacesProlog() + "(db:open(" + Literal(DBName) + ")/(" + path + "))[1] ! string()").FirstOrDefault();
        }

        /// <summary>
        /// Заполняет значения системных элементов УПП по их путям в проверяемом файле
        /// </summary>
        public void FillSystemInfo(ref List<Element> sysInfo)
        {
            foreach (Element el in sysInfo)
            {
                // Elements with children are filled recursively. Leaves with a path get the
                // selected value, and leaves without a path are left unchanged.
                if (el.Elements != null)
                {
                    List<Element> children = el.Elements;
                    FillSystemInfo(ref children);
                }
                else if (!string.IsNullOrEmpty(el.XPath))
                {
                    el.Value = SelectValue(el.XPath);
                }
            }
        }

        /// <summary>
        /// Заполняет значения частей имени УПП, заданных путем в проверяемом файле
        /// </summary>
        public void FillValidateProtocolFilenameXPathParts(IEnumerable<ValidateProtocolFilenamePart> parts)
        {
            foreach (ValidateProtocolFilenamePart part in parts)
            {
                // A path that selects nothing becomes "", so name parts are never null.
                part.Value = SelectValue(part.Parameter) ?? "";
            }
        }
    }
}
