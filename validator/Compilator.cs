/*
 * Generates XQuery files from a check script, compiles each one with Saxon and writes an XML
 * compile report. CompileXQueryFiles first calls the external generator, then reads every *.xquery
 * file in the generated folder and passes its text to CompileCode, which appends error messages to
 * the shared static _errorList under the file name. SaveResult then turns that map into
 * CompileProtocol.xml in the same folder. _errorList is cleared at the start of each
 * CompileXQueryFiles run, so it holds only the files of the latest run.
 */
using System;
using System.Text;
using System.Xml;
using System.IO;
using System.Collections.Generic;

using Saxon.Api;
using XQueryFromScript;

using validator;

namespace validator
{
    public static class Compilator
    {
        /// <summary>
        /// Maps each generated file name to its error messages; an empty list means the file
        /// compiled. The key must already exist before CompileCode runs for it, because CompileCode
        /// indexes the dictionary directly.
        /// </summary>
        private static Dictionary<string, List<string>> _errorList = new Dictionary<string,List<string>>();

        /// <summary>
        /// Compiles the text only to find errors, and the compiled result is discarded. Both Saxon
        /// error types become a message starting with "Строка", then the reported line number and
        /// the message, added under key; other exception types propagate to the caller.
        /// </summary>
        private static void CompileCode(string code, string key)
        {
            XQueryCompiler compiler = new Processor().NewXQueryCompiler();
            try
            {
                compiler.Compile(code);
            }
            catch (DynamicError de)
            {
                _errorList[key].Add("Строка " + de.LineNumber + ": " + de.Message);
            }
            catch (StaticError se)
            {
                _errorList[key].Add("Строка " + se.LineNumber + ": " + se.Message);
            }
        }

        /// <summary>
        /// Output goes to a subfolder of savePath named after the script file without its last
        /// extension; for example, script C:\s\checks.xml with savePath D:\out gives D:\out\checks.
        /// </summary>
        public static void CompileXQueryFiles(string constructorPath, string scriptFile, string savePath)
        {
            XQueryFromScript.XQueryFromScript.FormXQuery(constructorPath, scriptFile, savePath);

            FileInfo fileInfo = new FileInfo(scriptFile);
            // The name is cut at its last dot, so a.b.xml gives a.b; a name with no dot makes
            // LastIndexOf return -1 and Substring throw.
            savePath += (savePath.EndsWith("\\") ? "" : "\\") + (fileInfo.Name.Substring(0, fileInfo.Name.LastIndexOf(".")));
            _errorList.Clear();
            DirectoryInfo dirInfo = new DirectoryInfo(savePath);
            foreach (FileInfo file in dirInfo.GetFiles("*.xquery"))
            {
                // Creates the empty list that CompileCode appends to, so that files with no errors
                // are still reported.
                if (!_errorList.ContainsKey(file.Name))
                {
                    _errorList.Add(file.Name, new List<string>());
                }
                StreamReader sr = new StreamReader(file.FullName);
                CompileCode(sr.ReadToEnd(), file.Name);
                sr.Close();
            }

            SaveResult(scriptFile, savePath);
        }

        /// <summary>
        /// Сохраняет результат проверок (ошибки) в файл
        /// </summary>
        /// <param name="savePath">Путь, куда следует сохранить файл</param>
        private static void SaveResult(string scriptFile, string savePath)
        {
            // The report is written in code page 1251 into the subfolder computed by the caller,
            // replacing any earlier report there.
            XmlTextWriter wr = new XmlTextWriter(savePath + (savePath.EndsWith("\\") ? "" : "\\") + "CompileProtocol.xml", Encoding.GetEncoding(1251));

            wr.Indentation = 4;
            wr.Formatting = Formatting.Indented;
            wr.WriteStartDocument();

            // Протокол
            wr.WriteStartElement("Протокол");

            // Проверка
            wr.WriteElementString("СценарийПроверок", scriptFile.Substring(scriptFile.LastIndexOf("\\") + 1));

            // Файлы
            wr.WriteStartElement("Файлы");
            foreach (string fileName in _errorList.Keys)
            {
                // Файл
                wr.WriteStartElement("Файл");
                wr.WriteElementString("ИмяФайла", fileName);

                // Результат проверки
                wr.WriteStartElement("Результат");
                // Код is "0" when a file has no errors and "1" otherwise; the Ошибки element is
                // written only in the second case.
                wr.WriteElementString("Код", _errorList[fileName].Count == 0 ? "0" : "1");

                // Ошибки
                if (_errorList[fileName].Count != 0)
                {
                    wr.WriteStartElement("Ошибки");

                    for (int i = 0; i < _errorList[fileName].Count; i++)
                    {
                        wr.WriteElementString("Ошибка", _errorList[fileName][i]);
                    }

                    wr.WriteEndElement();
                }

                // These two calls close Результат and then Файл.
                wr.WriteEndElement();
                wr.WriteEndElement();
            }
            // Closes Файлы and then the root Протокол.
            wr.WriteEndElement();
            wr.WriteEndElement();

            wr.Flush();
            wr.Close();
        }
    }
}
