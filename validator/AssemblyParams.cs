/*
 * Maps an XML configuration document onto plain classes that XmlSerializer can fill. The root
 * holds one НМП element, which carries a version record, five schema descriptors of the same shape
 * and a classifier file name. Each descriptor pairs an XML file name with a schema path and a
 * namespace, all kept as raw strings. The descriptors and the classifier are matched in one XML
 * namespace and the version fields in another, so elements placed in any other namespace are
 * ignored and their fields stay null.
 */
using System;
using System.Xml.Serialization;

namespace validator

{
    /// <summary>
    /// Внешний класс с параметрами файла конфигурации:
    /// Информация о версии АФ и ключевых конфигурационных файлах
    /// </summary>
    [XmlRoot(ElementName = "ЭДПФР", Namespace = "http://пф.рф/НМП/2018-05-27")]
    public class AssemblyParams
    {
        [XmlElement(ElementName = "НМП")]
        public NMP NMP;
    }


    /// <summary>
    /// Информация о версии АФ и ключевых конфигурационных файлах
    /// </summary>
    public class NMP
    {
        [System.Xml.Serialization.XmlElement("Версия", Namespace = "http://пф.рф/НМП/2018-05-27")]
        public VersionAF Version;

        [System.Xml.Serialization.XmlElement("КАФ", Namespace = "http://пф.рф/НМП/2018-05-27")]
        public XmlXsdInfo KAF;

        [System.Xml.Serialization.XmlElement("КСАФ", Namespace = "http://пф.рф/НМП/2018-05-27")]
        public XmlXsdInfo KSAF;

        [System.Xml.Serialization.XmlElement("ППВАФ", Namespace = "http://пф.рф/НМП/2018-05-27")]
        public XmlXsdInfo PPVAF;

        [System.Xml.Serialization.XmlElement("СПАФ", Namespace = "http://пф.рф/НМП/2018-05-27")]
        public XmlXsdInfo SPAF;

        [System.Xml.Serialization.XmlElement("КВАФ", Namespace = "http://пф.рф/НМП/2018-05-27")]
        public XmlXsdInfo KVAF;

        [System.Xml.Serialization.XmlElement("Классификатор", Namespace = "http://пф.рф/НМП/2018-05-27")]
        public string DictFile;
    }

    /// <summary>
    /// Информация о файле схемы и пространстве имен
    /// </summary>
    public class XmlXsdInfo
    {
        [System.Xml.Serialization.XmlElement("XMLФайл", Namespace = "http://пф.рф/НМП/2018-05-27")]
        public string XmlFile;
        [System.Xml.Serialization.XmlElement("Схема", Namespace = "http://пф.рф/НМП/2018-05-27")]
        public string XSD;
        [System.Xml.Serialization.XmlElement("ПространствоИмен", Namespace = "http://пф.рф/НМП/2018-05-27")]
        public string NameSpace;
       
    }

    public class VersionAF
    {
        /// <summary>
        /// Unlike the other elements, date and number are matched in a second namespace and are
        /// kept as text, so no date or number format is checked here.
        /// </summary>
        [System.Xml.Serialization.XmlElement("Дата", Namespace = "http://пф.рф/УТ/2017-08-21")]
        public string Date;

        [System.Xml.Serialization.XmlElement("Номер", Namespace = "http://пф.рф/УТ/2017-08-21")]
        public string Number;

    }
}
