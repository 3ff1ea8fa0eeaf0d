/*
 * Validates a scenario document against a fixed schema file from the validator directory, then
 * registers prefixes for querying it.
 */
using System.Collections.Generic;

namespace validator
{
    /// <summary>
    /// Сценарий проверок (СПАФ)
    /// </summary>
    public class SPAFFile : XmlFile
    {
        public SPAFFile(Validator val) : base(val)
        {
            _xmlSchemaSet = LoadSchemasFromFiles(new List<string>() { Consts.ValidatorDirectory + Consts.SPAFXSDFilename });
        }

        protected override void OnLoad()
        {
            _xnm.AddNamespace(Consts.SPAFPrefix, _xDoc.Root.Name.NamespaceName);
            // This prefix maps to a fixed namespace, whatever namespace the root declares.
            _xnm.AddNamespace(Consts.AF4Prefix, Consts.AF4Namespace);
        }
    }
}
