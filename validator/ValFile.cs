using System.Collections.Generic;
using System.Xml.Linq;

namespace validator
{
    /// <summary>
    /// Проверяемый файл
    /// </summary>
    public class ValFile : XmlFile
    {
        public ValFile(Validator val) : base(val)
        {
        }

        /// <summary>
        /// Загружает схемы проверяемого документа
        /// </summary>
        public void LoadSchemas(List<string> schemas)
        {
            _xmlSchemaSet = LoadSchemasFromFiles(schemas);
        }

        /// <summary>
        /// Префиксы, объявленные в корневом элементе, попадают в менеджер пространств имен.
        /// </summary>
        protected override void OnLoad()
        {
            foreach (XAttribute a in _xDoc.Root.Attributes())
            {
                if (a.IsNamespaceDeclaration && a.Name.Namespace == XNamespace.Xmlns)
                {
                    _xnm.AddNamespace(a.Name.LocalName, a.Value);
                }
            }
        }
    }
}
