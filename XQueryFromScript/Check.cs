/*
 * Holds one check for output: ID, description, query, result code, and variables emitted as its
 * let clauses.
 */
using System.Collections.Generic;

namespace XQueryFromScript
{
    public class Check
    {
        public string ID;
        public string Description;
        public string QueryText;
        public string ResultType;
        public Dictionary<string, string> Variables;

        public Check()
        {
            Variables = new Dictionary<string, string>();
        }
    }
}
