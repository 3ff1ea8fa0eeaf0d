/*
 * Builds an in-memory check protocol (УПП) and writes it as indented XML in code page 1251.
 * Callers add the checked files and the modules, whose files hold trees of ValidateResults blocks.
 * They also set the form code, the namespace declarations, an optional stylesheet and service-info
 * element trees. SaveToFile first builds the file name from the ValidateProtocolFilename parts,
 * which fills in their date and GUID values. It then reads the GUID part back, so the GUID written
 * in the service info matches the one in the file name. Check blocks and service-info elements are
 * written by two recursive helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Text;

namespace validator
{
    /// <summary>
    /// Класс для представления в памяти и преобразования в xml УПП (унифицированный протокол проверки)
    /// </summary>

    public class ValidateProtocol
    {
        /// <summary>
        /// Names of the checked document's files, written as УПП:Файл children of
        /// УПП:ПроверяемыйДокумент.
        /// </summary>
        private List<string> _files;
        /// <summary>
        /// Modules keyed by their Name, so two modules with the same name cannot both be added.
        /// </summary>
        private Dictionary<string, ValidateModule> _modules;
        private string _codeForm;
        private string _version;
        /// <summary>
        /// Maps a namespace prefix to its URI; each entry becomes an xmlns:prefix attribute on the
        /// root element.
        /// </summary>
        private Dictionary<string, string> _uppNs;
        /// <summary>
        /// Element trees written under СлужебнаяИнформация after the GUID and timestamp.
        /// </summary>
        private List<Element> _sysInfo;
        private string _path;
        /// <summary>
        /// href of the xml-stylesheet processing instruction; null or empty means no instruction is
        /// written.
        /// </summary>
        private string _xslupp;

        public ValidateProtocol()
        {
            _codeForm = "";
            _files = new List<string>();
            _modules = new Dictionary<string, ValidateModule>();
            // A null name definition makes SaveToFile fall back to the default name layout.
            ValidateProtocolFilename = null;
        }

        public void AddFile(string file)
        {
            _files.Add(file);
        }

        public void AddModule(ValidateModule module)
        {
            // Dictionary.Add throws ArgumentException on a duplicate module name; ExistsModule
            // lets callers check first.
            _modules.Add(module.Name, module);
        }

        public List<Element> SystemInfo
        {
            set
            {
                if (_sysInfo == null)
                {
                    _sysInfo = new List<Element>();
                }
                _sysInfo = value;
            }
        }

        public string Path
        {
            set
            {
                _path = value;
            }
        }

        public ValidateProtocolFilename ValidateProtocolFilename { get; set; }

        public void SaveToFile(string fPath, bool needOutUppFName)
        {
            // The default is stored back into the property, so later reads see the parts that were
            // actually used.
            if (ValidateProtocolFilename == null)
            {
                ValidateProtocolFilename = ValidateProtocolFilename.GetDefaultValidateProtocolFilename();
            }

            // This call regenerates the date and GUID values and stores them into the parts, so it
            // must come before the GUID is read below.
            var uppTrueFileName = ValidateProtocolFilename.GetResultValidateProtocolFilename() + ".xml";

            var partGuid = ValidateProtocolFilename.ValidateProtocolFilenameParts.Where(p => p.ValidateProtocolFilenamePartType == EnumValidateProtocolFilenamePartType.GUID);
            // Uses the GUID just generated for the file name; only when the layout has no GUID
            // part is an unrelated new one made.
            var guid = partGuid.Count() > 0 ? partGuid.First().Value : Guid.NewGuid().ToString();

            // Adds a backslash only when missing: "out" gives "out\name.xml", and "out\" is not
            // doubled.
            var fileNameProtocol = fPath + (fPath.EndsWith(@"\") ? "" : @"\") + uppTrueFileName;

            NLogger.Log.Trace(string.Format("Сохранение УПП в файл {0}", fileNameProtocol));

            if (needOutUppFName)
            {
                // Prints the full path on standard output behind an "upp|" prefix, so a calling
                // process can pick it out.
                Console.WriteLine(@"upp|" + fileNameProtocol);
            }

            XmlTextWriter wr = null;
            try
            {
                // The writer also puts this encoding into the XML declaration written by
                // WriteStartDocument.
                wr = new XmlTextWriter(fileNameProtocol, System.Text.Encoding.GetEncoding(1251));
                wr.Indentation = 4;
                wr.Formatting = System.Xml.Formatting.Indented;

                wr.WriteStartDocument();

                if (!string.IsNullOrEmpty(_xslupp))
                {
                    wr.WriteProcessingInstruction("xml-stylesheet", @"type=""text/xsl"" href=""" + _xslupp + @"""");
                }
                wr.WriteStartElement("ЭДПФР"); // не заменять на ЭДПФР:ЭДПФР
                // These are the only namespace declarations written, so the УПП and АФ prefixes in
                // the names below depend on this map.
                if (_uppNs != null)
                {
                    foreach (string i in _uppNs.Keys)
                    {
                        // With the "xmlns" prefix and a null namespace this writes xmlns:i="uri".
                        wr.WriteAttributeString("xmlns", i, null, _uppNs[i]);
                    }
                }

                wr.WriteStartElement("УПП");
                wr.WriteStartElement("УПП:ПроверяемыйДокумент");
                wr.WriteAttributeString("КодФормы", _codeForm);
                foreach (var file in _files)
                {
                    wr.WriteStartElement("УПП:Файл");
                    wr.WriteAttributeString("ИмяФайла", file);
                    wr.WriteEndElement();
                }
                wr.WriteEndElement();

                // Modules exposes the same dictionary as _modules.
                foreach (string m in this.Modules.Keys)
                {
                    ValidateModule module = this.Modules[m];
                    wr.WriteStartElement("УПП:ПроверочныйМодуль");
                    wr.WriteAttributeString("Наименование", module.Name);
                    // The literal T separates date and time; local time is written with no zone
                    // offset.
                    wr.WriteAttributeString("ДатаВремяНачала", module.DateBegin.ToString(@"yyyy-MM-ddTHH:mm:ss"));
                    wr.WriteAttributeString("ДатаВремяОкончания", module.DateEnd.ToString(@"yyyy-MM-ddTHH:mm:ss"));
                    wr.WriteStartElement("УПП:ПроверкаФайлов");
                    // Each module file gets a single УПП:Результат element that holds all of its
                    // top-level blocks.
                    foreach (ValidateFile file in module.Files)
                    {
                        wr.WriteStartElement("УПП:Файл");
                        wr.WriteAttributeString("ИмяФайла", file.Name);
                        wr.WriteStartElement("УПП:Результат");
                        foreach (ValidateResults results in file.Results)
                        {
                            WriteResults(wr, results);
                        }
                        wr.WriteEndElement(); // Результат
                        wr.WriteEndElement(); // Файл
                    }
                    wr.WriteEndElement(); // ПроверкаФайлов
                    wr.WriteEndElement(); // ПроверочныйМодуль
                }
                wr.WriteEndElement(); //УПП

                wr.WriteStartElement("СлужебнаяИнформация");
                // Same GUID as in the file name when the name layout has a GUID part.
                wr.WriteElementString("АФ:GUID", guid);
                wr.WriteElementString("АФ:ДатаВремя", DateTime.Now.ToString(@"yyyy-MM-ddTHH:mm:ss"));
                // Null and empty lists both skip this loop, leaving only GUID and timestamp.
                if (_sysInfo != null && _sysInfo.Count > 0)
                {
                    foreach (Element el in _sysInfo)
                    {
                        WriteChildElements(wr, el);
                    }
                }
                wr.WriteEndElement();

                wr.WriteEndElement();
                // Pushes buffered output to the file before the writer is closed.
                wr.Flush();
            }
            finally
            {
                // The file is released even when writing fails part way.
                if (wr != null)
                {
                    wr.Close();
                }
            }
        }

        /// <summary>
        /// Writes an element tree recursively. A non-null Elements list, even an empty one, makes a
        /// container element. Otherwise the element is a leaf, written only when its Value is
        /// non-null and silently dropped when it is null. A non-empty Prefix is joined to the name
        /// with a colon.
        /// </summary>
        private static void WriteChildElements(XmlTextWriter wr, Element el)
        {
            if (el.Elements != null)
            {
                wr.WriteStartElement(!string.IsNullOrEmpty(el.Prefix) ? el.Prefix + ":" + el.Name : el.Name);
                foreach (var e in el.Elements)
                {
                    WriteChildElements(wr, e);
                }
                wr.WriteEndElement();
            }
            else
            {
                if (el.Value != null)
                {
                    wr.WriteElementString(!string.IsNullOrEmpty(el.Prefix) ? el.Prefix + ":" + el.Name : el.Name, el.Value);
                }
            }
        }

        /// <summary>
        /// Writes one block and, depending on it, its nested blocks. Nested blocks come first, then
        /// the block's own checks. A block with no checks and no sub-blocks is skipped, but a block
        /// whose sub-blocks are all empty still produces an empty element.
        /// </summary>
        private static void WriteResults(XmlTextWriter wr, ValidateResults results)
        {
            if (results.Results.Count == 0 && results.ValResults.Count == 0)
            {
                return; // не создаем пустых блоков для проверок
            }
            wr.WriteStartElement("УПП:БлокПроверок");
            wr.WriteAttributeString("Название", results.Name);
            foreach (ValidateResults vr in results.ValResults)
            {
                WriteResults(wr, vr);
            }

            foreach (ValidateResult result in results.Results)
            {
                wr.WriteStartElement("УПП:Проверка");
                wr.WriteAttributeString("ID", result.ID);
                wr.WriteElementString("УПП:ОписаниеПроверки", result.Description);
                wr.WriteElementString("УПП:КодРезультата", result.Status);
                // A null ReturnInformation writes no УПП:Ошибки; an empty list writes an empty
                // one.
                if (result.ReturnInformation != null)
                {
                    wr.WriteStartElement("УПП:Ошибки");
                    // The four lists are parallel: NodePath, ExpectedValue and Object are read at
                    // index i, so each needs at least as many items as ReturnInformation.
                    for (int i = 0; i < result.ReturnInformation.Count; i++)
                    {
                        wr.WriteStartElement("УПП:Ошибка");
                        wr.WriteElementString("УПП:Строка", result.ReturnInformation[i]);
                        wr.WriteElementString("УПП:ПутьДоЭлемента", result.NodePath[i]);
                        if (result.ExpectedValue[i] != null)
                        {
                            wr.WriteElementString("УПП:ОжидаемоеЗначение", result.ExpectedValue[i]);
                        }
                        if (result.Object[i] != null)
                        {
                            wr.WriteStartElement("УПП:Объект");
                            // Object holds "name|value" and needs at least one bar. "ИНН|123"
                            // writes both name and value, while "|5" writes only the value 5. Any
                            // text after a second bar is ignored.
                            string[] nameValue = result.Object[i].Split('|');
                            if (nameValue[0] != "")
                            {
                                wr.WriteElementString("УПП:Наименование", nameValue[0]);
                            }
                            wr.WriteElementString("УПП:Значение", nameValue[1]);
                            wr.WriteEndElement();
                        }
                        wr.WriteEndElement();
                    }
                    wr.WriteEndElement();
                }
                wr.WriteEndElement();
            }
            wr.WriteEndElement();
        }

        public bool ExistsModule(ValidateModule module)
        {
            // Checks only the name, matching how AddModule keys the dictionary.
            return _modules.ContainsKey(module.Name);
        }

        public List<string> Files { get { return _files; } }
        public Dictionary<string, ValidateModule> Modules { get { return _modules; } }
        public string CodeForm { set { _codeForm = value; } }
        public string Version { set { _version = value; } }
        public Dictionary<string, string> ProtocolNamespaces { set { _uppNs = value; } }
        public string XSLUPP { set { _xslupp = value; } }
    }
}
