/*
 * Holds what FormXQuery reads from the scenario file: variables by kind, each mapping a variable
 * name to its values keyed by integer ID, the prefix-to-URI namespace map, the default namespace
 * and the root element name. It also holds the CheckFiles map, keyed by check file name, that
 * SaveFiles writes out.
 */
using System.Collections.Generic;

namespace XQueryFromScript
{
    public class CheckScript
    {
        public CheckScript()
        {
            ExternalVariables = new Dictionary<string, Dictionary<int, string>>();
            Variables = new Dictionary<string, Dictionary<int, string>>();
            ScriptNamespaces = new Dictionary<string, string>();
            CheckFiles = new Dictionary<string, CheckFile>();
            RootVariables = new Dictionary<string, Dictionary<int, string>>();
            LoadFileVariables = new Dictionary<string, Dictionary<int, string>>();
        }
        public Dictionary<string, Dictionary<int, string>> ExternalVariables;
        public Dictionary<string, Dictionary<int, string>> Variables;
        public Dictionary<string, string> ScriptNamespaces;
        public string DefaultNamespace;
        public Dictionary<string, CheckFile> CheckFiles;
        public Dictionary<string, Dictionary<int, string>> RootVariables;
        public string RootElement;
        public Dictionary<string, Dictionary<int, string>> LoadFileVariables;
    }
}
