/*
 * Collects everything written into one generated XQuery file for a single check description file:
 * its functions, the root check block, the exchange and block codes, and the variables it uses
 * split by kind. Every collection starts empty. NotUnique marks a file named by more than one
 * scenario check entry; in that case FormXQuery keeps its plain variables per entry instead of in
 * Variables.
 */
using System;
using System.Collections.Generic;

namespace XQueryFromScript
{
    public class CheckFile
    {
        public CheckFile()
        {
            Functions = new List<Function>();
            CheckBlock = new CheckBlock();
            ExternalVariables = new Dictionary<string, string>();
            RootVariables = new Dictionary<string, string>();
            Variables = new Dictionary<string, string>();
            NotUnique = false;
            LoadFileVariables = new Dictionary<string, string>();
        }

        public List<Function> Functions;
        public CheckBlock CheckBlock;
        public String InformationExchange;
        public String CodeCheckBlock;
        public Dictionary<string, string> ExternalVariables = new Dictionary<string, string>();
        public Dictionary<string, string> RootVariables = new Dictionary<string, string>();
        public Dictionary<string, string> Variables = new Dictionary<string, string>();
        public Dictionary<string, string> LoadFileVariables = new Dictionary<string, string>();
        public string Path;
        public bool NotUnique;
    }
}
