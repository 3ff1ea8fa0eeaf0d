/*
 * Turns a check scenario XML file, plus the check description files it references, into one
 * generated XQuery file per referenced check file. FormXQuery first fills a CheckScript from the
 * scenario: variables by kind, namespaces and the root element. Then, for each scenario check
 * entry, it loads the named check file, merges its functions and check blocks into the matching
 * CheckFile, and filters checks by namespace support and the include or exclude lists.
 * LoadCheckBlocks applies the same filtering recursively to nested blocks, and GetCheckCode turns
 * one chosen check into a Check. SaveFiles then writes each CheckFile, using GetCheckBlocksText
 * and GetCheckCodeText to render the block tree as XML elements with enclosed XQuery.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using System.IO;

namespace XQueryFromScript
{
    public static class XQueryFromScript
    {
        /// <summary>
        /// Built-in nodePosition used instead of a check file's own when the scenario's document
        /// code is in ExcludedCodeDocsList. It returns an element named Результат holding the path
        /// to $node: one name per ancestor-or-self, joined by '/', with a 1-based [n] index only
        /// where same-named siblings exist. For the second of two b elements under a, with a c
        /// child, it yields a/b[2]/c. ReturnType carries its leading ' as ' like parsed functions,
        /// and the same static instance is added to every file that uses it.
        /// </summary>
        private static Function NodePositionFunction = new Function()
        {
            Name = "nodePosition",
            Namespace = "local",
            ReturnType = " as node()",
            Parameters = new Dictionary<string, string>() { { "$node", "node()?" } },
            Body = "element\n{ xs:QName(\"Результат\")}\n{\nstring-join(\n   for $ancestor in $node/ancestor-or-self::*\n       let $sibsOfSameName := $ancestor/preceding-sibling::*[name() = name($ancestor)]\n       let $followingSibling := $ancestor/following-sibling::*[name() = name($ancestor)]\n       return concat(name($ancestor),\n          if (count($sibsOfSameName) = 0 and count($followingSibling) = 0) then '' else concat('[', count($sibsOfSameName) + 1, ']')\n          ), '/')\n}"
        };
        /// <summary>
        /// Document codes, compared with the scenario's s:КодДокумента value, for which a check
        /// file's nodePosition is replaced by NodePositionFunction.
        /// </summary>
        private static List<string> ExcludedCodeDocsList = new List<string>() { "СЗВ-К", "ДСВ-1", "ДСВ-3", "АДВ-1", "АДВ-2", "АДВ-3", "РСОР", "РСОС", "ЗВУК", "ЗНПФ", "ЗНПФД", "ЗВИП", "ЗВИПД", "ДНПФ", "ДНПФД", "УЗВС", "ЗОНП", "ЗООНП", "ЗРСПН" };


        /// <summary>
        /// Throws if a check names a variable with no value under the requested ID, or if a logged
        /// check listed in the include set has no version whose namespaces are all declared in the
        /// scenario.
        /// </summary>
        public static void FormXQuery(string constructorPath, string scriptFile, string savePath)
        {
            // constructorPath is the folder holding the check description files, scriptFile the
            // scenario XML and savePath the output root; the whole scenario is read into scr
            // before any file is written.
            CheckScript scr = new CheckScript();
            // Counts how many scenario check entries name each check file; it is filled in a first
            // pass so NotUnique is known before any variables are assigned in the second.
            Dictionary<string, int> checkFilesCount = new Dictionary<string, int>();
            XmlDocument varscript = new XmlDocument();
            varscript.Load(scriptFile);
            XmlNamespaceManager nm = new XmlNamespaceManager(varscript.NameTable);
            // Prefix s addresses the scenario, c the check description files and af4 the variable
            // declarations; every query below depends on these prefixes.
            nm.AddNamespace("s", "http://пф.рф/СПАФ/2018-07-09");
            nm.AddNamespace("c", "http://пф.рф/ППВАФ/2018-05-27");
            nm.AddNamespace("af4", "http://пф.рф/АФ/2017-08-21");

            XPathNavigator varscrnav = varscript.CreateNavigator();
            // Only the first s:КодДокумента counts; without one, codeDoc stays empty and matches
            // no entry of ExcludedCodeDocsList.
            XPathNodeIterator it = varscrnav.Select("/s:СценарийПроверок/s:КодДокумента", nm);
            string codeDoc = "";
            if (it.MoveNext())
            {
                codeDoc = it.Current.Value;
            }
            it = varscrnav.Select("/s:СценарийПроверок/s:Переменные/s:Переменная", nm);
            while (it.MoveNext())
            {
                // A flag counts as set when its attribute is present and non-empty, since
                // GetAttribute returns an empty string for a missing attribute. The kinds are
                // exclusive and tried in the order external, load-file, root, plain, so a variable
                // with several flags lands only in the first matching kind.
                bool ext = it.Current.GetAttribute("Внешняя", string.Empty) != "";
                bool root = it.Current.GetAttribute("Корень", string.Empty) != "";
                bool loadFile = it.Current.GetAttribute("ЗагрузитьФайл", string.Empty) != "";
                string varName = it.Current.GetAttribute("Наименование", string.Empty);
                XPathNodeIterator itValues = it.Current.Select("s:Значения/s:Значение", nm);
                Dictionary<int, string> VarValueExt = new Dictionary<int, string>();
                Dictionary<int, string> VarValue = new Dictionary<int, string>();
                Dictionary<int, string> VarValueRoot = new Dictionary<int, string>();
                Dictionary<int, string> VarValueLoad = new Dictionary<int, string>();
                // Each s:Значение adds one entry keyed by its integer ID attribute; a missing or
                // non-numeric ID makes Convert.ToInt32 throw, and a repeated ID makes Add throw.
                // Flagged kinds store 'name as type' from the variable's Тип attribute, while
                // plain variables store the text of the value's af4:Декларация child as the
                // expression to bind.
                while (itValues.MoveNext())
                {
                    if (ext)
                    {
                        VarValueExt.Add(Convert.ToInt32(itValues.Current.GetAttribute("ID", string.Empty)), varName + " as " + it.Current.GetAttribute("Тип", string.Empty));
                    }
                    else if (loadFile)
                    {
                        VarValueLoad.Add(Convert.ToInt32(itValues.Current.GetAttribute("ID", string.Empty)), varName + " as " + it.Current.GetAttribute("Тип", string.Empty));
                    }
                    else if (root)
                    {
                        VarValueRoot.Add(Convert.ToInt32(itValues.Current.GetAttribute("ID", string.Empty)), varName + " as " + it.Current.GetAttribute("Тип", string.Empty));
                    }
                    else
                    {
                        VarValue.Add(Convert.ToInt32(itValues.Current.GetAttribute("ID", string.Empty)), itValues.Current.SelectSingleNode("child::af4:Декларация", nm).Value);
                    }
                }
                // A variable name may occur only once within a kind; a repeated name makes Add
                // throw.
                if (ext)
                {
                    scr.ExternalVariables.Add(varName, VarValueExt);
                }
                else if (loadFile)
                {
                    scr.LoadFileVariables.Add(varName, VarValueLoad);
                }
                else if (root)
                {
                    scr.RootVariables.Add(varName, VarValueRoot);
                }
                else
                {
                    scr.Variables.Add(varName, VarValue);
                }
            }
            // The root element name is pasted after $document/ for every root variable in
            // SaveFiles.
            it = varscrnav.Select("/s:СценарийПроверок/s:КорневойТэг", nm);
            if (it.MoveNext())
            {
                scr.RootElement = it.Current.Value;
            }
            // A namespace with a non-empty ПоУмолчанию attribute becomes the default, and the last
            // such one wins. Every other namespace is stored by its Префикс, and a repeated prefix
            // makes Add throw. These values also decide which check versions are usable.
            it = varscrnav.Select("/s:СценарийПроверок/s:ПространстваИмен/s:ПространствоИмен", nm);
            while (it.MoveNext())
            {
                if (it.Current.GetAttribute("ПоУмолчанию", string.Empty) != "")
                {
                    scr.DefaultNamespace = it.Current.Value;
                }
                else
                {
                    scr.ScriptNamespaces.Add(it.Current.GetAttribute("Префикс", string.Empty), it.Current.Value);
                }
            }
            // First pass over all check entries anywhere under s:Проверки, only to count
            // references per file name.
            it = varscrnav.Select("//s:Проверки/s:Проверка", nm);
            while (it.MoveNext())
            {
                string checkFileName = it.Current.SelectSingleNode("s:Файл", nm).Value;
                if (!checkFilesCount.ContainsKey(checkFileName))
                    checkFilesCount.Add(checkFileName, 0);
                checkFilesCount[checkFileName]++;
            }
            // Second pass: each scenario check entry contributes its variables, functions and
            // filtered checks to the CheckFile of the file it names, and the file is loaded again
            // for every entry that names it.
            it = varscrnav.Select("//s:Проверки/s:Проверка", nm);
            while (it.MoveNext())
            {
                string checkFileName = it.Current.SelectSingleNode("s:Файл", nm).Value;
                // Only an explicit value of 0 makes a check unlogged; a missing attribute counts
                // as logged.
                bool checkIsLogged = it.Current.GetAttribute("Протоколируемая", string.Empty) != "0";

                if (!scr.CheckFiles.ContainsKey(checkFileName))
                {
                    scr.CheckFiles.Add(checkFileName, new CheckFile());
                }
                // Entries for the same file share one CheckFile, so blocks and checks from every
                // such entry accumulate in it.
                scr.CheckFiles[checkFileName].NotUnique = checkFilesCount[checkFileName] > 1;
                CheckFile chFile = scr.CheckFiles[checkFileName];
                // Holds plain variables for this entry only; for a shared file they are emitted as
                // let clauses inside each of this entry's checks instead of as file-level
                // declarations, so each entry can bind its own values.
                Dictionary<string, string> notUniqueVars = new Dictionary<string, string>();
                XPathNodeIterator itVars = it.Current.Select("s:ИспользуемыеПеременные/s:Переменная", nm);
                while (itVars.MoveNext())
                {
                    string varName = itVars.Current.GetAttribute("Наименование", string.Empty);
                    int id = Convert.ToInt32(itVars.Current.GetAttribute("ID", string.Empty));
                    // Each used variable is looked up by name in the kinds in the same order as
                    // above, then by its ID within that kind. A name found in none of the kinds
                    // reaches scr.Variables and throws. External, load-file and root variables are
                    // declared once per file, so for a shared file the first entry's ID wins.
                    if (scr.ExternalVariables.ContainsKey(varName))
                    {
                        if (!chFile.ExternalVariables.ContainsKey(varName))
                            chFile.ExternalVariables.Add(varName, scr.ExternalVariables[varName][id]);
                    }
                    else if (scr.LoadFileVariables.ContainsKey(varName))
                    {
                        if (!chFile.LoadFileVariables.ContainsKey(varName))
                            chFile.LoadFileVariables.Add(varName, scr.LoadFileVariables[varName][id]);

                    }
                    else if (scr.RootVariables.ContainsKey(varName))
                    {
                        if (!chFile.RootVariables.ContainsKey(varName))
                            chFile.RootVariables.Add(varName, scr.RootVariables[varName][id]);
                    }
                    else
                    {
                        // For a file referenced once, Variables become file-level declarations; a
                        // variable listed twice in that entry makes Add throw.
                        if (chFile.NotUnique)
                        {
                            notUniqueVars.Add(varName, scr.Variables[varName][id]);
                        }
                        else
                        {
                            chFile.Variables.Add(varName, scr.Variables[varName][id]);
                        }
                    }
                }
                // Include mode applies when ВключаемыеПроверки has any entries; only otherwise are
                // ИсключаемыеПроверки read, so when both are given only the include list is used.
                XPathNodeIterator itIncEx = it.Current.Select("s:ВключаемыеПроверки/s:Проверка", nm);
                bool incl = true;
                if (itIncEx.Count == 0)
                {
                    incl = false;
                    itIncEx = it.Current.Select("s:ИсключаемыеПроверки/s:Проверка", nm);
                }
                // Keys are full dotted check IDs such as X.Y.3.7 (exchange code, block code, block
                // ID, check ID); a repeated entry makes Add throw, and an empty set means no
                // filtering.
                Dictionary<string, string> incExChecks = new Dictionary<string, string>();
                while (itIncEx.MoveNext())
                {
                    incExChecks.Add(itIncEx.Current.Value, itIncEx.Current.Value);
                }
                XmlDocument checkxml = new XmlDocument();
                // The check file path is constructorPath joined with a backslash only when
                // constructorPath lacks a trailing one.
                checkxml.Load(constructorPath + (constructorPath.EndsWith("\\") ? "" : "\\") + checkFileName);
                XPathNavigator checknav = checkxml.CreateNavigator();
                chFile.Path = checkFileName;
                // Functions are read only while the file has none yet, so a file named by several
                // entries gets its functions from the first; a file without functions is rescanned
                // on each entry.
                if (chFile.Functions.Count == 0)
                {
                    // Functions are taken from anywhere below the document element, not only from
                    // its direct children.
                    XPathNodeIterator xItF = checknav.Select("/c:ОписаниеПроверок//child::c:Функция", nm);
                    while (xItF.MoveNext())
                    {
                        Function f = new Function();
                        f.Name = xItF.Current.GetAttribute("Наименование", string.Empty);
                        if (f.Name == "nodePosition" && ExcludedCodeDocsList.Contains(codeDoc))
                        {
                            f = NodePositionFunction;
                        }
                        else
                        {
                            // A missing or empty ПространствоИмен gives the function the local
                            // namespace.
                            f.Namespace = xItF.Current.SelectSingleNode("child::c:ПространствоИмен", nm) != null && xItF.Current.SelectSingleNode("child::c:ПространствоИмен", nm).Value != "" ? xItF.Current.SelectSingleNode("child::c:ПространствоИмен", nm).Value : "local";
                            Dictionary<string, string> parameters = new Dictionary<string, string>();
                            XPathNodeIterator xItP = xItF.Current.Select("c:Параметры/c:Параметр", nm);
                            while (xItP.MoveNext())
                            {
                                // A missing Тип leaves an empty type, which SaveFiles prints
                                // without 'as'; a repeated parameter name makes Add throw.
                                parameters.Add(xItP.Current.GetAttribute("Наименование", string.Empty), xItP.Current.GetAttribute("Тип", string.Empty) == "" ? "" : xItP.Current.GetAttribute("Тип", string.Empty));
                            }
                            // ReturnType already includes ' as ', so SaveFiles can append it
                            // directly; without a type it stays empty and no return type is
                            // declared.
                            f.ReturnType = xItF.Current.SelectSingleNode("child::c:ТипВозвращаемогоЗначения", nm) != null && xItF.Current.SelectSingleNode("child::c:ТипВозвращаемогоЗначения", nm).Value != "" ? " as " + xItF.Current.SelectSingleNode("child::c:ТипВозвращаемогоЗначения", nm).Value : "";
                            f.Parameters = parameters;
                            // A function without ТелоФункции makes .Value throw on null.
                            f.Body = xItF.Current.SelectSingleNode("child::c:ТелоФункции", nm).Value;
                        }
                        chFile.Functions.Add(f);
                    }
                }
                // Moves from the document root to its element, so the child:: selections below see
                // the top-level children.
                checknav.MoveToFirstChild();
                CheckBlock cb = chFile.CheckBlock;
                XPathNodeIterator ioIt = checknav.Select("child::c:КодИнформационногоОбмена", nm);
                // Missing exchange or block codes fall back to the literal defaults ИО and КБП,
                // which become the first two parts of every full check ID.
                chFile.InformationExchange = ioIt.MoveNext() ? ioIt.Current.Value : "ИО";
                ioIt = checknav.Select("child::c:КодБлокаПроверок", nm);
                chFile.CodeCheckBlock = ioIt.MoveNext() ? ioIt.Current.Value : "КБП";
                ioIt = checknav.Select("child::c:БлокПроверок", nm);
                while (ioIt.MoveNext())
                {
                    // When several top-level blocks exist, each pass overwrites ID and Name, while
                    // CheckBlocks and Checks keep accumulating in the same block.
                    cb.ID = chFile.InformationExchange + "." + chFile.CodeCheckBlock + "." + ioIt.Current.GetAttribute("ID", string.Empty);
                    cb.Name = ioIt.Current.GetAttribute("Название", string.Empty);
                    // Nested blocks get parentId set to exchange.block.topID so their checks' full
                    // IDs can be rebuilt for the include and exclude lookups; this entry's flag,
                    // set and per-entry variables are passed down unchanged.
                    cb.CheckBlocks.AddRange(LoadCheckBlocks(ioIt.Current, chFile.InformationExchange + "." + chFile.CodeCheckBlock + "." + ioIt.Current.GetAttribute("ID", string.Empty), incExChecks, incl, nm, notUniqueVars, scr, checkIsLogged));
                    // Only direct check children of the top-level block are handled here; deeper
                    // checks are handled by LoadCheckBlocks.
                    XPathNodeIterator chIt = ioIt.Current.Select("child::c:Проверка", nm);
                    while (chIt.MoveNext())
                    {
                        XPathNodeIterator versIt = chIt.Current.Select("c:Реализация/c:Версия", nm);
                        bool isSuitable = false;
                        // Picks the first version whose every namespace is the default or a
                        // declared one; with no versions, isSuitable stays false and versIt.Current
                        // is not a version.
                        while (versIt.MoveNext())
                        {
                            isSuitable = true;
                            XPathNodeIterator sIt = versIt.Current.Select("c:ПИ", nm);
                            while (sIt.MoveNext())
                            {
                                // A version becomes unusable as soon as one of its c:ПИ values is
                                // neither the default namespace nor any declared URI; a version
                                // without c:ПИ is usable.
                                if (scr.DefaultNamespace != sIt.Current.Value && !scr.ScriptNamespaces.ContainsValue(sIt.Current.Value))
                                {
                                    isSuitable = false;
                                    break;
                                }
                            }
                            if (isSuitable)
                                break;
                        }
                        // A logged check without a usable version is never emitted: it fails the
                        // run in include mode when its full ID was requested, and is skipped
                        // otherwise. cb.ID already holds exchange.block.blockID, so appending the
                        // check ID gives the full key.
                        if (checkIsLogged && !isSuitable)
                        {
                            if (incl && incExChecks.ContainsKey(cb.ID + "." + chIt.Current.GetAttribute("ID", string.Empty)))
                            {
                                throw new Exception("Отсутствует реализация правила " + cb.ID + "." + chIt.Current.GetAttribute("ID", string.Empty));
                            }
                        }
                        else if (versIt.Count > 0 && versIt.Current.SelectSingleNode("parent::*/child::c:Запрос", nm).Value != "")
                        {
                            // Include mode keeps only listed IDs, exclude mode drops listed IDs,
                            // and an empty set keeps every check. For example, with include set
                            // {X.Y.3.7}, check 7 in block 3 is kept and check 8 is dropped.
                            if (incExChecks.Count > 0)
                            {
                                if (incl)
                                {
                                    if (incExChecks.ContainsKey(chFile.InformationExchange + "." + chFile.CodeCheckBlock + "." + ioIt.Current.GetAttribute("ID", string.Empty) + "." + chIt.Current.GetAttribute("ID", string.Empty)))
                                    {
                                        cb.Checks.Add(GetCheckCode(chIt, nm, notUniqueVars, versIt));
                                    }
                                }
                                else
                                {
                                    if (!incExChecks.ContainsKey(chFile.InformationExchange + "." + chFile.CodeCheckBlock + "." + ioIt.Current.GetAttribute("ID", string.Empty) + "." + chIt.Current.GetAttribute("ID", string.Empty)))
                                    {
                                        cb.Checks.Add(GetCheckCode(chIt, nm, notUniqueVars, versIt));
                                    }
                                }
                            }
                            else
                            {
                                cb.Checks.Add(GetCheckCode(chIt, nm, notUniqueVars, versIt));
                            }
                        }
                    }
                }
            }
            // Files are written only after every entry is processed, so a throw above leaves this
            // call with no output.
            SaveFiles(scr, scriptFile, savePath);
        }

        /// <summary>
        /// Writes one .xquery file per CheckFile, replacing any existing file of that name. Each
        /// file holds a prolog of namespace, variable and function declarations, followed by the
        /// root БлокПроверок element whose checks contain the enclosed queries.
        /// </summary>
        private static void SaveFiles(CheckScript script, string scriptFile, string savePath)
        {
            foreach (CheckFile file in script.CheckFiles.Values)
            {
                string text = "";
                // The default element namespace lets unprefixed element names in the queries and
                // in the root path resolve without prefixes.
                text += "declare default element namespace '" + script.DefaultNamespace + "';\n";
                foreach (string d in script.ScriptNamespaces.Keys)
                {
                    if (d != "")
                    {
                        text += "declare namespace " + d + " = \"" + script.ScriptNamespaces[d] + "\";\n";
                    }
                }
                // $document is the input the caller must bind; root variables are defined as paths
                // into it.
                text += "declare variable $document as document-node() external;\n";
                foreach (var v in file.RootVariables.Keys)
                {
                    // Only the key is used here, and the stored type is ignored; for a root
                    // element Root this prints declare variable $r := $document/Root;.
                    text += "declare variable " + v + " := $document/" + script.RootElement + ";\n";
                }
                foreach (var v in file.ExternalVariables.Keys)
                {
                    // External and load-file variables print their stored 'name as type' text, so
                    // the caller must supply their values.
                    text += "declare variable " + file.ExternalVariables[v] + " external;\n";
                }
                foreach (var v in file.LoadFileVariables.Keys)
                {
                    text += "declare variable " + file.LoadFileVariables[v] + " external;\n";
                }
                // A shared file declares no plain variables here; they appear as let clauses
                // inside each check instead.
                if (!file.NotUnique)
                {
                    foreach (var v in file.Variables.Keys)
                    {
                        text += "declare variable " + v + ":=" + file.Variables[v] + ";\n";
                    }
                }
                // For parameters $a of type xs:string and $b with no type, and ReturnType ' as
                // xs:boolean', this yields declare function local:f($a as xs:string, $b) as
                // xs:boolean { body };.
                foreach (var f in file.Functions)
                {
                    string s = "(";
                    foreach (string p in f.Parameters.Keys)
                    {
                        if (s != "(")
                        {
                            s += ", ";
                        }
                        s += p + (f.Parameters[p] == "" ? "" : " as " + f.Parameters[p]);
                    }
                    s += ")";
                    text += "declare function " + f.Namespace + ":" + f.Name + s + f.ReturnType + "\n{\n" + f.Body + "\n};\n";
                }
                // The root block carries its full dotted ID; its nested blocks are written before
                // its own checks.
                text += "<БлокПроверок ID=\"" + file.CheckBlock.ID + "\" name=\"" + file.CheckBlock.Name + "\">\n";
                text += GetCheckBlocksText(file.CheckBlock.CheckBlocks);
                foreach (var ch in file.CheckBlock.Checks)
                {
                    text += GetCheckCodeText(ch);
                }
                text += "</БлокПроверок>\n";
                // The output folder is savePath plus the scenario file name up to its last dot,
                // created if missing: for scenario.xml the folder is scenario, and a name without
                // a dot makes Substring throw.
                FileInfo fi = new FileInfo(scriptFile);
                if (!System.IO.Directory.Exists(savePath + (savePath.EndsWith("\\") ? "" : "\\") + fi.Name.Substring(0, fi.Name.LastIndexOf("."))))
                    System.IO.Directory.CreateDirectory(savePath + (savePath.EndsWith("\\") ? "" : "\\") + fi.Name.Substring(0, fi.Name.LastIndexOf(".")));
                
                // The file name keeps the check file's name after its last backslash, up to and
                // including its last dot, then appends xquery: dir\checks.xml gives checks.xquery.
                StreamWriter sw = new StreamWriter(savePath + (savePath.EndsWith("\\") ? "" : "\\") + fi.Name.Substring(0, fi.Name.LastIndexOf(".")) + "\\" + file.Path.Substring(file.Path.LastIndexOf("\\") + 1, file.Path.LastIndexOf(".") - file.Path.LastIndexOf("\\")) + "xquery");
                sw.WriteLine(text);
                sw.Flush();
                sw.Close();
            }
        }

        /// <summary>
        /// Renders nested blocks recursively in the same layout as the root, with each block's
        /// children before its own checks; nested blocks carry only their own short ID.
        /// </summary>
        private static string GetCheckBlocksText(List<CheckBlock> blocks)
        {
            string text = "";
            foreach (CheckBlock b in blocks)
            {
                text += "<БлокПроверок ID=\"" + b.ID + "\" name=\"" + b.Name + "\">\n";
                text += GetCheckBlocksText(b.CheckBlocks);
                foreach (var ch in b.Checks)
                {
                    text += GetCheckCodeText(ch);
                }
                text += "</БлокПроверок>\n";
            }
            return text;
        }

        /// <summary>
        /// Builds the child blocks of source, recursing for deeper levels. parentId is the full
        /// dotted ID of source, such as X.Y.3, so check 7 in child block 5 has the key X.Y.3.5.7.
        /// Version choice and filtering follow the same rules as the top-level loop in FormXQuery.
        /// </summary>
        private static List<CheckBlock> LoadCheckBlocks(XPathNavigator source, string parentId, Dictionary<string, string> incExChecks, bool inc, XmlNamespaceManager xnm, Dictionary<string, string> vars, CheckScript checkScript, bool isLogged)
        {
            List<CheckBlock> list = new List<CheckBlock>();
            XPathNodeIterator it = source.Select("child::c:БлокПроверок", xnm);
            while (it.MoveNext())
            {
                CheckBlock cb = new CheckBlock();
                cb.ID = it.Current.GetAttribute("ID", string.Empty);
                cb.Name = it.Current.GetAttribute("Название", string.Empty);
                // The recursive call extends parentId with this block's ID before descending, so
                // the keys stay full at every level.
                cb.CheckBlocks = LoadCheckBlocks(it.Current, parentId + "." + it.Current.GetAttribute("ID", string.Empty), incExChecks, inc, xnm, vars, checkScript, isLogged);
                XPathNodeIterator chIt = it.Current.Select("child::c:Проверка", xnm);
                while (chIt.MoveNext())
                {
                    XPathNodeIterator versIt = chIt.Current.Select("c:Реализация/c:Версия", xnm);
                    bool isSuitable = false;
                    // Same version search as in FormXQuery: the first version whose c:ПИ values
                    // are all the default or declared namespaces; isSuitable stays false when
                    // there are no versions.
                    while (versIt.MoveNext())
                    {
                        isSuitable = true;
                        XPathNodeIterator sIt = versIt.Current.Select("c:ПИ", xnm);
                        while (sIt.MoveNext())
                        {
                            if (checkScript.DefaultNamespace != sIt.Current.Value && !checkScript.ScriptNamespaces.ContainsValue(sIt.Current.Value))
                            {
                                isSuitable = false;
                                break;
                            }
                        }
                        if (isSuitable)
                            break;
                    }
                    if (isLogged && !isSuitable)
                    {
                        // Nested block IDs are short, so the lookup builds the full dotted ID from
                        // parentId, as the include and exclude lookups below do.
                        if (inc && incExChecks.ContainsKey(parentId + "." + cb.ID + "." + chIt.Current.GetAttribute("ID", string.Empty)))
                        {
                            throw new Exception("Отсутствует реализация правила " + parentId + "." + cb.ID + "." + chIt.Current.GetAttribute("ID", string.Empty));
                        }
                    }
                    else if (versIt.Count > 0 && versIt.Current.SelectSingleNode("parent::*/child::c:Запрос", xnm).Value != "")
                    {
                        if (incExChecks.Count > 0)
                        {
                            if (inc)
                            {
                                // it.Current's ID equals cb.ID, so this key has the same form as
                                // the one in the error above.
                                if (incExChecks.ContainsKey(parentId + "." + it.Current.GetAttribute("ID", string.Empty) + "." + chIt.Current.GetAttribute("ID", string.Empty)))
                                {
                                    cb.Checks.Add(GetCheckCode(chIt, xnm, vars, versIt));
                                }
                            }
                            else
                            {
                                if (!incExChecks.ContainsKey(parentId + "." + it.Current.GetAttribute("ID", string.Empty) + "." + chIt.Current.GetAttribute("ID", string.Empty)))
                                {
                                    cb.Checks.Add(GetCheckCode(chIt, xnm, vars, versIt));
                                }
                            }
                        }
                        else
                        {
                            cb.Checks.Add(GetCheckCode(chIt, xnm, vars, versIt));
                        }
                    }
                }
                // Every child block is kept even when all its checks were filtered out, so empty
                // blocks still appear in the output.
                list.Add(cb);
            }
            return list;
        }

        /// <summary>
        /// Renders one check as a Проверка element whose РезультатЗапроса content is an enclosed
        /// XQuery expression: the per-check let clauses followed by the query.
        /// </summary>
        private static string GetCheckCodeText(Check check)
        {
            string text = "";
            text += "<Проверка ID=\"" + check.ID + "\">\n";
            text += "<Описание>" + check.Description + "</Описание>\n";
            text += "<РезультатЗапроса>\n{\n";
            foreach (var v in check.Variables.Keys)
            {
                text += "let " + v + ":=" + check.Variables[v] + "\n";
            }
            // When let clauses are present, a query starting with if or local:getResult gets a
            // return so that the lets form a FLWOR expression; other queries are appended as they
            // are. For $x bound to 1 and the query if ($x) then 1 else 0, this gives let $x:=1
            // followed by return if ($x) then 1 else 0.
            if (check.Variables.Count > 0)
            {
                if (check.QueryText.TrimStart().StartsWith("if") || check.QueryText.Trim().StartsWith("local:getResult"))
                {
                    text += "return ";
                }
            }
            text += check.QueryText;
            text += "}\n</РезультатЗапроса>\n";
            text += "<КодРезультата>" + check.ResultType + "</КодРезультата>\n";
            text += "</Проверка>\n";
            return text;
        }

        /// <summary>
        /// Builds a Check from the current check node and the chosen version iterator; a missing
        /// c:Описание or c:КодРезультата makes .Value throw on null.
        /// </summary>
        private static Check GetCheckCode(XPathNodeIterator itChecks, XmlNamespaceManager xnm, Dictionary<string, string> vars, XPathNodeIterator itVers)
        {
            Check code = new Check();
            code.ID = itChecks.Current.GetAttribute("ID", string.Empty);
            code.Description = itChecks.Current.SelectSingleNode("child::c:Описание", xnm).Value;
            code.QueryText = itVers.Current.SelectSingleNode("parent::*/child::c:Запрос", xnm).Value;
            // Every $dictFile in the query is rewritten to doc($dictFile)/, so the value is opened
            // with doc() wherever it appears.
            if (code.QueryText.Contains("$dictFile"))
            {
                code.QueryText = code.QueryText.Replace("$dictFile", "doc($dictFile)/");
            }
            code.ResultType = itChecks.Current.SelectSingleNode("child::c:КодРезультата", xnm).Value;
            // The dictionary is assigned by reference, so all checks from one scenario entry share
            // the same per-entry variables.
            code.Variables = vars;
            return code;
        }
    }
}
