using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using XQueryFromScript;

namespace validator
{
    /// <summary>
    /// Загрузка правил валидации
    /// </summary>
    public class CheckLoader
    {
        #region  LoadChecks
        /// <summary>
        /// Коллекция загруженных функций и блоков правил
        /// </summary>
        private Checks _checks;
        /// <summary>
        /// Список загружаемых правил
        /// </summary>
        private Dictionary<string, string> _incExChecks;

        /// <summary>
        /// Являетя правило инлюдом или экслюдом?
        /// </summary>
        private bool _isInclude;

        /// <summary>
        /// Загрузчик правил валидации
        /// </summary>
        /// <param name="checks"></param>
        public CheckLoader(Checks checks)
        {
            // Keeps the caller's shared collection. Each LoadChecks call adds its functions and
            // blocks to it, so loading several rule files into one instance adds up their
            // contents.
            _checks = checks;
        }
        /// <summary>
        /// Загрузка правил валидации  
        /// </summary>
        /// <param name="ctx">Контекст валидации</param>
        /// <param name="fName">Путь, по которому лежит файл с правилами</param>
        /// <param name="incExChecks">Список загружаемых правил</param>
        /// <param name="isInclude">Флаг включения или исключения правил из загрузки</param>
        /// <param name="cfg">Конфигурация</param>
        /// <param name="assembly">Параметры сборки дистрибутива валидатора</param>
        public void LoadChecks(string fName, Dictionary<string, string> incExChecks, bool isInclude, Config cfg, AssemblyParams assembly, EvaluationContext ctx)
        {
            try
            {
                // Stored in fields rather than passed down so the recursive LoadCheckBlocks can
                // apply the same include or exclude filter. A later LoadChecks call replaces both
                // values.
                _incExChecks = incExChecks;
                _isInclude = isInclude;

                XmlDocument xmlDoc = new XmlDocument();
                // Reads the whole rule file into memory. A missing file or malformed XML throws
                // here, before anything is added to the collection.
                xmlDoc.Load(fName);
                XPathNavigator xn = xmlDoc.CreateNavigator();

                XmlNamespaceManager xnm = new XmlNamespaceManager(xmlDoc.NameTable);
                // Binds the configured prefix to the root element's namespace URI, so the prefixed
                // XPath expressions match elements in whatever namespace the rule file declares at
                // its root.
                xnm.AddNamespace(Consts.PPVAFPrefix, xmlDoc.DocumentElement.NamespaceURI);

                // Получение списка функций
                XPathNodeIterator it = xn.Select(EnumExpressions.Functions, xnm);
                // Each function element becomes one entry whose key is its full signature text and
                // whose value is its body text.
                while (it.MoveNext())
                {
                    string name = it.Current.GetAttribute(Attributes.Name, string.Empty);
                    // A missing or empty namespace child gives "local", so functions without a
                    // namespace are keyed under that prefix.
                    string namespace_ = it.Current.SelectSingleNode("child::cs:ПространствоИмен", xnm) == null || it.Current.SelectSingleNode("child::cs:ПространствоИмен", xnm).Value == "" ? "local" : it.Current.SelectSingleNode("child::cs:ПространствоИмен", xnm).Value;

                    // Builds the parameter list in the order the parameter elements appear. For
                    // example, parameter a typed xs:int followed by untyped b gives "(a, b)" with
                    // a written as "a as xs:int", that is "(a as xs:int, b)". No parameters gives
                    // "()".
                    string strParams = "(";
                    XPathNodeIterator ipm = it.Current.Select(EnumExpressions.Parameters, xnm);

                    while (ipm.MoveNext())
                    {

                        // The comma goes in front of every parameter except the first, detected by
                        // the list still being only the opening bracket.
                        if (strParams != "(")
                        {
                            strParams += ", ";
                        }
                        strParams += ipm.Current.GetAttribute(Attributes.Name, string.Empty) + (ipm.Current.GetAttribute(Attributes.Type, string.Empty) == "" ? "" : " as " + ipm.Current.GetAttribute(Attributes.Type, string.Empty));
                    }

                    strParams += ")";

                    // An absent or empty return type adds nothing; otherwise it is appended as "
                    // as " plus the type.
                    string returnType = it.Current.SelectSingleNode(EnumExpressions.ReturnType, xnm) == null || it.Current.SelectSingleNode(EnumExpressions.ReturnType, xnm).Value == "" ? "" : " as " + it.Current.SelectSingleNode(EnumExpressions.ReturnType, xnm).Value;

                    // The function body node must exist, because SelectSingleNode returns null
                    // when nothing matches and reading Value from null throws.
                    string body = it.Current.SelectSingleNode(EnumExpressions.BodyFuction, xnm).Value;

                    // For example, function sum in no namespace with the parameters above and
                    // return type xs:int is keyed "local:sum(a as xs:int, b) as xs:int". Two
                    // functions with identical signature text give the same key.
                    _checks.Functions.Add(namespace_ + ":" + name + strParams + returnType, body);

                }

                // Получение списка запросов
                xn.MoveToFirstChild();
                // Selected after moving to the document element, so these lookups start there
                // rather than at the document root.
                it = xn.Select(EnumExpressions.InformationExchangeCode, xnm);
                // When the element is absent, the fixed default text is used as the first part of
                // every top-level block ID.
                string InformationExchangeCode = it.MoveNext() ? it.Current.Value : "ИО";

                it = xn.Select(EnumExpressions.CheckBlockCode, xnm);
                string CheckBlockCode = it.MoveNext() ? it.Current.Value : "КБП";

                it = xn.Select(EnumExpressions.CheckBlock, xnm);

                // Проход по всем блокам
                while (it.MoveNext())
                {

                    // A top-level block ID joins the two codes and the block's own ID with dots.
                    // For example, with both defaults and block ID 1 it becomes "ИО.КБП.1". Nested
                    // blocks and the include list keys build on this prefix.
                    CheckBlock cb = new CheckBlock() { ID = InformationExchangeCode + "." + CheckBlockCode + "." + it.Current.GetAttribute(Attributes.CheckBlockID, string.Empty), Name = it.Current.GetAttribute(Attributes.CheckBlockName, string.Empty) };

                    // Nested blocks are loaded first, so cb.CheckBlocks is filled before cb's own
                    // checks are read.
                    LoadCheckBlocks(it.Current, cb, xnm, ctx);

                    XPathNodeIterator it2 = it.Current.Select(EnumExpressions.Check, xnm);

                    while (it2.MoveNext())
                    {

                        XPathNodeIterator itv = it2.Current.Select(EnumExpressions.CheckVersion, xnm);
                        // Stays false when a check has no versions, so such a check counts as
                        // having no fitting version.
                        bool isActual = false;
                        // Picks the first version that fits the file being validated. A version
                        // fits when each of its namespace values is either a key of
                        // ctx.DefaultNamespace or a value of ctx.Namespaces. A version with no
                        // namespace entries fits at once.
                        while (itv.MoveNext())
                        {
                            isActual = true;
                            XPathNodeIterator itn = itv.Current.Select(EnumExpressions.NSVersion, xnm);

                            while (itn.MoveNext())
                            {
                                if (!ctx.DefaultNamespace.ContainsKey(itn.Current.Value) && !ctx.Namespaces.ContainsValue(itn.Current.Value))
                                {
                                    isActual = false;
                                    break;
                                }
                            }

                            if (isActual)
                            {
                                // Leaving the loop here keeps itv positioned on the fitting
                                // version, which the query lookup below relies on.
                                break;
                            }
                        }

                        if (!isActual)
                        {
                            // A check with no fitting version is skipped silently unless the
                            // caller named it in the include list, and then loading stops with an
                            // error naming the rule and the file being validated.
                            if (_isInclude && _incExChecks.ContainsKey(cb.ID + "." + it2.Current.GetAttribute(Attributes.CheckID, string.Empty)))
                            {
                                throw new Exception("Отсутствует реализация правила " + cb.ID + "." + it2.Current.GetAttribute(Attributes.CheckID, string.Empty) + " (проверяемый файл: " + ctx.ValidatingFile + ")");
                            }

                        }
                        else
                        {
                            // Reads the query of the chosen version. A fitting version with an
                            // empty query adds nothing, even when the check is named in the
                            // include list.
                            if (itv.Current.SelectSingleNode(EnumExpressions.Query, xnm).Value != "")
                            {
                                // An empty list loads every check that has a fitting version,
                                // whatever the include flag says. Otherwise list keys are the full
                                // block ID plus "." plus the check ID, for example "ИО.КБП.1.5"
                                // for check 5 in block ИО.КБП.1.
                                if (_incExChecks.Count > 0)
                                {
                                    // Include mode keeps only the listed checks. Exclude mode, in
                                    // the else branch, keeps every check except the listed ones.
                                    if (_isInclude)
                                    {
                                        if (_incExChecks.ContainsKey(cb.ID + "." + it2.Current.GetAttribute(Attributes.CheckID, string.Empty)))
                                        {
                                            // The Check keeps only the check's own ID, not the
                                            // full dotted key. The description and error class
                                            // nodes must exist, or reading Value throws.
                                            cb.Checks.Add(new Check() { ID = it2.Current.GetAttribute(Attributes.CheckID, string.Empty), Description = it2.Current.SelectSingleNode(EnumExpressions.Description, xnm).Value, QueryText = itv.Current.SelectSingleNode(EnumExpressions.Query, xnm).Value, ResultType = it2.Current.SelectSingleNode(EnumExpressions.ErrorClass, xnm).Value });
                                        };
                                    }
                                    else
                                    {
                                        if (!_incExChecks.ContainsKey(cb.ID + "." + it2.Current.GetAttribute(Attributes.CheckID, string.Empty)))
                                        {
                                            cb.Checks.Add(new Check() { ID = it2.Current.GetAttribute(Attributes.CheckID, string.Empty), Description = it2.Current.SelectSingleNode(EnumExpressions.Description, xnm).Value, QueryText = itv.Current.SelectSingleNode(EnumExpressions.Query, xnm).Value, ResultType = it2.Current.SelectSingleNode(EnumExpressions.ErrorClass, xnm).Value });
                                        };
                                    }

                                }
                                else
                                {
                                    cb.Checks.Add(new Check() { ID = it2.Current.GetAttribute(Attributes.CheckID, string.Empty), Description = it2.Current.SelectSingleNode(EnumExpressions.Description, xnm).Value, QueryText = itv.Current.SelectSingleNode(EnumExpressions.Query, xnm).Value, ResultType = it2.Current.SelectSingleNode(EnumExpressions.ErrorClass, xnm).Value });
                                };

                            }
                        }
                    }

                    // The block is added even when filtering left it with no checks and no nested
                    // blocks.
                    _checks.Blocks.Add(cb);

                }

            }
            catch (Exception ex)
            {
                // Any failure while loading, including the missing-rule error above, leaves the
                // blocks read so far already in the shared collection.
                throw ex;
            }
        }

        /// <summary>
        /// Загрузка подчиненных узлов блока
        /// </summary>
        /// <param name="source"> Текущый узел в в XPathDocument</param>
        /// <param name="parent"> Родительское правило</param>
        private void LoadCheckBlocks(XPathNavigator source, CheckBlock parent, XmlNamespaceManager xnm, EvaluationContext ctx)
        {
            // Does the same per-check work as LoadChecks for the blocks nested in source,
            // recursing once for each level of nesting in the XML.
            try
            {
                XPathNodeIterator it = source.Select(EnumExpressions.CheckBlock, xnm);
                while (it.MoveNext())
                {
                    // A nested block ID is the parent's full ID plus "." plus its own ID. For
                    // example, block 2 inside ИО.КБП.1 becomes "ИО.КБП.1.2".
                    CheckBlock cb = new CheckBlock() { ID = parent.ID + "." + it.Current.GetAttribute(Attributes.CheckBlockID, string.Empty), Name = it.Current.GetAttribute(Attributes.CheckBlockName, string.Empty) };

                    // Recurses before reading this block's checks, so the deepest blocks are built
                    // first.
                    LoadCheckBlocks(it.Current, cb, xnm, ctx);

                    XPathNodeIterator it2 = it.Current.Select(EnumExpressions.Check, xnm);
                    while (it2.MoveNext())
                    {
                        XPathNodeIterator itv = it2.Current.Select(EnumExpressions.CheckVersion, xnm);
                        bool isActual = false;
                        // Same version choice as in LoadChecks: the first version whose namespace
                        // values all appear in the validation context wins, and the iterator stays
                        // on it.
                        while (itv.MoveNext())
                        {
                            isActual = true;
                            XPathNodeIterator itn = itv.Current.Select(EnumExpressions.NSVersion, xnm);
                            while (itn.MoveNext())
                            {
                                if (!ctx.DefaultNamespace.ContainsKey(itn.Current.Value) && !ctx.Namespaces.ContainsValue(itn.Current.Value))
                                {
                                    isActual = false;
                                    break;
                                }
                            }
                            if (isActual)
                            {
                                break;
                            }
                        }
                        // An included check that has no fitting version stops loading of the
                        // whole file.
                        if (!isActual)
                        {
                            if (_isInclude && _incExChecks.ContainsKey(cb.ID + "." + it2.Current.GetAttribute(Attributes.CheckID, string.Empty)))
                            {
                                throw new Exception("Отсутствует реализация правила " + cb.ID + "." + it2.Current.GetAttribute(Attributes.CheckID, string.Empty) + " (проверяемый файл: " + ctx.ValidatingFile + ")");
                            }

                        }
                        else
                        {
                            // The query text of the fitting version becomes the check's QueryText.
                            // An empty query skips the check.
                            if (itv.Current.SelectSingleNode(EnumExpressions.Query, xnm).Value != "")
                            {
                                // Same filtering as at the top level, keyed by this nested block's
                                // full ID plus "." plus the check ID.
                                if (_incExChecks.Count > 0)
                                {
                                    if (_isInclude)
                                    {
                                        if (_incExChecks.ContainsKey(cb.ID + "." + it2.Current.GetAttribute(Attributes.CheckID, string.Empty)))
                                        {
                                            cb.Checks.Add(new Check() { ID = it2.Current.GetAttribute(Attributes.CheckID, string.Empty), Description = it2.Current.SelectSingleNode(EnumExpressions.Description, xnm).Value, QueryText = itv.Current.SelectSingleNode(EnumExpressions.Query, xnm).Value, ResultType = it2.Current.SelectSingleNode(EnumExpressions.ErrorClass, xnm).Value });
                                        };
                                    }
                                    else
                                    {
                                        if (!_incExChecks.ContainsKey(cb.ID + "." + it2.Current.GetAttribute(Attributes.CheckID, string.Empty)))
                                        {
                                            cb.Checks.Add(new Check() { ID = it2.Current.GetAttribute(Attributes.CheckID, string.Empty), Description = it2.Current.SelectSingleNode(EnumExpressions.Description, xnm).Value, QueryText = itv.Current.SelectSingleNode(EnumExpressions.Query, xnm).Value, ResultType = it2.Current.SelectSingleNode(EnumExpressions.ErrorClass, xnm).Value });
                                        };
                                    }

                                }
                                else
                                {
                                    cb.Checks.Add(new Check() { ID = it2.Current.GetAttribute(Attributes.CheckID, string.Empty), Description = it2.Current.SelectSingleNode(EnumExpressions.Description, xnm).Value, QueryText = itv.Current.SelectSingleNode(EnumExpressions.Query, xnm).Value, ResultType = it2.Current.SelectSingleNode(EnumExpressions.ErrorClass, xnm).Value });
                                };

                            }
                        }
                    }
                    // The child is attached to its parent only after its whole subtree and its
                    // checks are built. Nested blocks reach the shared collection only through
                    // their top-level ancestor.
                    parent.CheckBlocks.Add(cb);
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }

        }
        #endregion
    }
}
