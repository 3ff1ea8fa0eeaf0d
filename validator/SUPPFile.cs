/*
 * Binds a fixed prefix to the root element's namespace on load; unlike the other file types, its
 * constructor loads no schema.
 */
namespace validator
{
    /// <summary>
    /// Сценарий формирования УПП (СУПП)
    /// </summary>
    public class SUPPFile : XmlFile
    {
        public SUPPFile(Validator val) : base(val)
        {
        }

        protected override void OnLoad()
        {
            _xnm.AddNamespace(Consts.SUPPPrefix, _xDoc.Root.Name.NamespaceName);
        }
    }
}
