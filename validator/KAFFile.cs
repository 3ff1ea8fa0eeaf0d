using System.Collections.Generic;

namespace validator
{
    /// <summary>
    /// Файл-конструктор альбома форматов (КАФ или КСАФ)
    /// </summary>
    public class KAFFile : XmlFile
    {
        /// <summary>
        /// Схема модуля проверки: КСАФ, если сборка его называет, иначе КАФ.
        /// </summary>
        public KAFFile(Validator val) : base(val)
        {
            _xmlSchemaSet = LoadSchemasFromFiles(new List<string>() { Consts.ValidatorDirectory + (val.AssemblyParams.NMP.KSAF != null ? Consts.KSAFXSDFilename : Consts.KAFXSDFilename) });
        }

        protected override void OnLoad()
        {
            _xnm.AddNamespace(Consts.KAFPrefix, _xDoc.Root.Name.NamespaceName);
        }
    }
}
