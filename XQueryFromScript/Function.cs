/*
 * One XQuery function declaration; SaveFiles prints it as Namespace:Name, the parameters with
 * optional types, ReturnType and Body.
 */
using System.Collections.Generic;

namespace XQueryFromScript
{
    public class Function
    {
        public Function()
        {
            Parameters = new Dictionary<string, string>();
        }

        public string Name;
        public string Namespace;
        public Dictionary<string, string> Parameters;
        public string ReturnType;
        public string Body;
    }
}
