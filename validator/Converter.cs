/*
 * Builds an XQuery query from a description in Преобразования.xml, runs it with Saxon and returns
 * the resulting node as a string. Convert finds the Преобразование whose Код matches convertCode.
 * It writes an external variable declaration for each Переменная and a function declaration for
 * each Функция, then appends the Код body. It then compiles the query, binds varValues to the
 * external variables and evaluates it. Variables marked as a sequence take a List<string> value;
 * all other variables are bound as one string through ToString.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Xml;
using System.IO;
using System.Xml.XPath;
using Saxon.Api;

using validator;

namespace validator
{
    public static class Converter
    {
        public static string Convert(string convertCode, string path, Dictionary<string, object> varValues)
        {
            string result = "";
            try
            {
                // Records, for each declared variable name (with its $ sign, as written in the
                // file), whether it is a sequence; the binding step uses this later. A repeated
                // name makes Add throw.
                Dictionary<string, bool> varSequenceList = new Dictionary<string, bool>();

                StringBuilder xqueryCode = new StringBuilder();

                // Adds a trailing backslash when missing so that the file name can be appended.
                path += (path.EndsWith("\\") ? "" : "\\");
                XmlDocument descr = new XmlDocument();
                if (!File.Exists(path + "Преобразования.xml"))
                    throw new Exception("Не найден файл преобразований: " + path + "Преобразования.xml");
                descr.Load(path + "Преобразования.xml");

                XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(descr.NameTable);
                xmlnsManager.AddNamespace("af", "http://пф.рф/АФ");

                // Only the first Преобразование whose Код attribute matches is used.
                XPathNodeIterator convertIterator = descr.CreateNavigator().Select("af:Преобразования/af:Преобразование[@Код = '" + convertCode + "']", xmlnsManager);
                if (!convertIterator.MoveNext())
                    throw new Exception("Не найдено преобразование с кодом " + convertCode);

                XPathNodeIterator varIterator = convertIterator.Current.Select("af:Переменные/af:Переменная", xmlnsManager);
                while (varIterator.MoveNext())
                {
                    // For example, Наименование $n with Тип xs:string produces "declare variable
                    // $n as xs:string external;".
                    xqueryCode.Append("declare variable " + varIterator.Current.GetAttribute("Наименование", "") +
                                                    " as " + varIterator.Current.GetAttribute("Тип", "") + " external;");
                    varSequenceList.Add(varIterator.Current.GetAttribute("Наименование", ""), varIterator.Current.GetAttribute("Последовательность", "") == "Да");
                }

                varIterator = convertIterator.Current.Select("af:Функции/af:Функция", xmlnsManager);
                while (varIterator.MoveNext())
                {
                    string funcName = varIterator.Current.GetAttribute("Наименование", "");
                    // The function prefix defaults to local when the ПространствоИмен child is
                    // missing or empty.
                    string funcNs = varIterator.Current.SelectSingleNode("child::af:ПространствоИмен", xmlnsManager) == null || varIterator.Current.SelectSingleNode("child::af:ПространствоИмен", xmlnsManager).Value == "" ? "local" : varIterator.Current.SelectSingleNode("child::af:ПространствоИмен", xmlnsManager).Value;
                    string funcParam = "(";
                    XPathNodeIterator paramIterator = varIterator.Current.Select("af:Параметры/af:Параметр", xmlnsManager);
                    while (paramIterator.MoveNext())
                    {
                        // Parameters are joined with ", " and get " as Тип" only when Тип is not
                        // empty; for example, $a typed xs:int and an untyped $b give ($a as
                        // xs:int, $b).
                        if (funcParam != "(")
                        {
                            funcParam += ", ";
                        }
                        funcParam += paramIterator.Current.GetAttribute("Наименование", "") + (paramIterator.Current.GetAttribute("Тип", "") == "" ? "" : (" as " + paramIterator.Current.GetAttribute("Тип", "")));
                    }
                    funcParam += ")";
                    string funcReturn = varIterator.Current.SelectSingleNode("child::af:ТипВозвращаемогоЗначения", xmlnsManager) == null || varIterator.Current.SelectSingleNode("child::af:ТипВозвращаемогоЗначения", xmlnsManager).Value == "" ? "" : " as " + varIterator.Current.SelectSingleNode("child::af:ТипВозвращаемогоЗначения", xmlnsManager).Value;
                    // ТелоФункции is required here, because its Value is read without a null
                    // check.
                    string funcBody = varIterator.Current.SelectSingleNode("child::af:ТелоФункции", xmlnsManager).Value;
                    xqueryCode.Append("declare function " + funcNs + ":" + funcName + funcParam + funcReturn + "\n{\n" + funcBody + "\n};\n");
                }

                // Only the first Код child is appended, and it comes after all declarations.
                varIterator = convertIterator.Current.Select("af:Код", xmlnsManager);
                varIterator.MoveNext();
                xqueryCode.Append(varIterator.Current.Value);

                XQueryCompiler compiler = new Processor().NewXQueryCompiler();
                XQueryExecutable xqe = compiler.Compile(xqueryCode.ToString());
                XQueryEvaluator evaluator = xqe.Load();

                // Every key in varValues must have been declared, because the lookup adds the $
                // sign and indexes the dictionary directly; an undeclared key throws
                // KeyNotFoundException.
                foreach (string key in varValues.Keys)
                {
                    if (varSequenceList["$" + key])
                    {
                        List<XdmAtomicValue> varValueList = new List<XdmAtomicValue>();
                        // A sequence value must be a List<string>, and each item becomes one
                        // atomic string value.
                        for (int i = 0; i < (varValues[key] as List<string>).Count; i++)
                        {
                            varValueList.Add(new XdmAtomicValue((varValues[key] as List<string>)[i]));
                        }
                        evaluator.SetExternalVariable(new QName(key), new XdmValue(varValueList));
                    }
                    else
                    {
                        evaluator.SetExternalVariable(new QName(key), new XdmAtomicValue(varValues[key].ToString()));
                    }
                }
                // The result is cast to XdmNode, so the query is expected to return a single node;
                // that node's string form is returned.
                result = ((XdmNode)evaluator.Evaluate()).Simplify.ToString();
            }
            catch (Exception e)
            {
                throw e;
            }
            return result;
        }
    }
}
