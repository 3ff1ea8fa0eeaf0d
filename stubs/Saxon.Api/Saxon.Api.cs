// Заглушка (stubs/): стоит на месте Saxon.Api для .NET, которого не отдает ни один реестр.
// Содержит только то, что вызывают Compilator и Converter; компиляцию и выполнение XQuery
// передает Saxon-HE для Java (пакет Debian libsaxonhe-java) через SaxonHelper.java рядом с собой.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Saxon.Api
{
    /// <summary>
    /// Stands in for the Saxon.Api classes the program calls. Unlike the in-process Saxon library,
    /// each Compile and Evaluate here starts a java process running SaxonHelper.java. It writes the
    /// query and the external variables to that process's stdin, separated by NUL characters, and
    /// reads one reply whose first character gives its kind: S or D for an error with a line
    /// number. External variables are keyed by local name alone.
    /// </summary>
    public class Processor
    {
        public XQueryCompiler NewXQueryCompiler()
        {
            return new XQueryCompiler();
        }

        /// <summary>
        /// Запускает SaxonHelper.java и возвращает его ответ: первый символ - вид ответа.
        /// Ошибки Saxon переводятся в StaticError и DynamicError.
        /// </summary>
        internal static string Run(string mode, string query, Dictionary<string, XdmValue> variables)
        {
            StringBuilder input = new StringBuilder(query);
            foreach (KeyValuePair<string, XdmValue> v in variables)
            {
                input.Append('\0').Append(v.Key).Append('\0');
                input.Append(v.Value is XdmAtomicValue ? "a" : v.Value.Items.Count.ToString());
                v.Value.Items.ForEach(i => input.Append('\0').Append(i));
            }
            string dir = Path.GetDirectoryName(typeof(Processor).Assembly.Location);
            ProcessStartInfo psi = new ProcessStartInfo("java", "-cp /usr/share/java/Saxon-HE.jar \"" + Path.Combine(dir, "SaxonHelper.java") + "\" " + mode);
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            string output;
            using (Process p = Process.Start(psi))
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(input.ToString());
                p.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
                p.StandardInput.Close();
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }
            if (output.StartsWith("S") || output.StartsWith("D"))
            {
                string[] error = output.Substring(1).Split(new char[] { '\n' }, 2);
                int line = int.Parse(error[0]);
                if (output[0] == 'S')
                {
                    throw new StaticError(error[1], line);
                }
                throw new DynamicError(error[1], line);
            }
            if (output == "")
            {
                throw new DynamicError("Не удалось выполнить Saxon-HE (java)", -1);
            }
            return output;
        }
    }

    public class XQueryCompiler
    {
        public XQueryExecutable Compile(string query)
        {
            // Unlike Saxon, nothing compiled is kept: the output is discarded and only a thrown
            // error matters, so each Evaluate sends the query text to Java and compiles it again.
            Processor.Run("compile", query, new Dictionary<string, XdmValue>());
            return new XQueryExecutable(query);
        }
    }

    public class XQueryExecutable
    {
        private string _query;

        internal XQueryExecutable(string query)
        {
            _query = query;
        }

        public XQueryEvaluator Load()
        {
            return new XQueryEvaluator(_query);
        }
    }

    public class XQueryEvaluator
    {
        private string _query;
        private Dictionary<string, XdmValue> _variables = new Dictionary<string, XdmValue>();

        internal XQueryEvaluator(string query)
        {
            _query = query;
        }

        public void SetExternalVariable(QName name, XdmValue value)
        {
            _variables[name.LocalName] = value;
        }

        /// <summary>
        /// Результат из одного узла возвращается как XdmNode.
        /// </summary>
        public XdmValue Evaluate()
        {
            string output = Processor.Run("evaluate", _query, _variables);
            return output[0] == 'N' ? new XdmNode(output.Substring(1)) : new XdmValue(output.Substring(1));
        }
    }

    public class QName
    {
        internal string LocalName;

        public QName(string localName)
        {
            LocalName = localName;
        }
    }

    /// <summary>
    /// Значение XDM: передаваемые атомарные строки либо сериализованный результат запроса.
    /// </summary>
    public class XdmValue
    {
        internal List<string> Items = new List<string>();
        private string _text;

        public XdmValue(IEnumerable<XdmAtomicValue> items)
        {
            Items = items.SelectMany(i => i.Items).ToList();
        }

        internal XdmValue(string text)
        {
            _text = text;
        }

        public XdmValue Simplify
        {
            get { return this; }
        }

        public override string ToString()
        {
            return _text ?? string.Join(" ", Items);
        }
    }

    public class XdmAtomicValue : XdmValue
    {
        public XdmAtomicValue(string value) : base(value)
        {
            Items.Add(value);
        }
    }

    public class XdmNode : XdmValue
    {
        internal XdmNode(string text) : base(text)
        {
        }
    }

    /// <summary>
    /// Ошибка Saxon со строкой запроса, в которой она найдена.
    /// </summary>
    public abstract class SaxonError : Exception
    {
        private int _lineNumber;

        protected SaxonError(string message, int lineNumber) : base(message)
        {
            _lineNumber = lineNumber;
        }

        public int LineNumber
        {
            get { return _lineNumber; }
        }
    }

    public class StaticError : SaxonError
    {
        public StaticError(string message, int lineNumber) : base(message, lineNumber)
        {
        }
    }

    public class DynamicError : SaxonError
    {
        public DynamicError(string message, int lineNumber) : base(message, lineNumber)
        {
        }
    }
}
