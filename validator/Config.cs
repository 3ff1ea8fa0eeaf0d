/*
 * Configuration read from an XML file by XmlSerializer after the file passes schema validation,
 * plus a check that the paths it names exist. Load validates against the schema file in the
 * validator directory, deserializes the file and trims a trailing backslash from AssemblyPath.
 * Check then tests AssemblyFile, ProtocolPath and BaseURI. AssemblyFile is marked XmlIgnore and
 * Load does not set it, so callers assign it before calling Check. ConfigBaseX,
 * ConfigErrorLineNumber and ConfigErrorLineNumberFileSize map child elements in the same
 * namespace.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace validator
{
    /// <summary>
    /// These element names and this namespace must match the schema the file is validated against,
    /// because Load validates before it deserializes.
    /// </summary>
    [XmlRoot("КонфигурацияМодуляПроверки", Namespace = "http://пф.рф/КМП/2018-07-17")]
    public class Config
    {
        /// <summary>
        /// Путь к каталогу, куда будут сохраняться протоколы проверок
        /// </summary>
        [XmlElementAttribute("КаталогПротоколов", Namespace = "http://пф.рф/КМП/2018-07-17")]
        public string ProtocolPath;
        /// <summary>
        /// Путь к каталогу, в котором находится файл параметров сборки АФ
        /// </summary>
        [XmlElementAttribute("КаталогСборки", Namespace = "http://пф.рф/КМП/2018-07-17")]
        public string AssemblyPath;
        /// <summary>
        /// Каталог с дополнительными проверками
        /// </summary>
        [XmlElementAttribute("КаталогПроверки", Namespace = "http://пф.рф/КМП/2018-07-17")]
        public string BaseURI;
        /// <summary>
        /// Путь к преобразованию xml-файла в html-файл
        /// </summary>
        [XmlElementAttribute("ПреобразованиеУПП", Namespace = "http://пф.рф/КМП/2018-07-17")]
        public string XSLUPP;
        /// <summary>
        /// Параметры BaseX
        /// </summary>
        [XmlElementAttribute("ПараметрыBaseX", Namespace = "http://пф.рф/КМП/2018-07-17")]
        public ConfigBaseX BaseX;
        /// <summary>
        /// Maps ВыводитьНомерОшибочнойСтроки to a Значение string and a РазмерФайлаМеньше size that
        /// has a unit.
        /// </summary>
        [XmlElementAttribute("ВыводитьНомерОшибочнойСтроки", Namespace = "http://пф.рф/КМП/2018-07-17")]
        public ConfigErrorLineNumber ErrorLineNumber;

        /// <summary>
        /// Полный путь к файлу параметров сборки АФ
        /// </summary>
        [XmlIgnore]
        public string AssemblyFile;

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create the object.
        /// </summary>
        public Config()
        {
        }

        /// <summary>
        /// Загружает файл конфигурации
        /// </summary>
        /// <param name="filename">Имя файла конфигурации</param>
        public static Config Load(string filename)
        {
            Config cfg = null;

            // Every failure, including a missing file, schema errors or a deserialization error,
            // is wrapped again in one exception whose message starts with the config.xml text.
            // Callers receive only the message text, not the original exception type.
            try
            {
                if (!System.IO.File.Exists(filename))
                {
                    throw new Exception(string.Format("Не найден файл конфигурации ({0})", filename));
                }

                // The schema path is ValidatorDirectory plus a relative name that already begins
                // with a backslash.
                var sch = XmlFile.LoadSchemasFromFiles(new List<string> { Consts.ValidatorDirectory + Consts.ConfigXSDFilename });
                XmlFile.CheckXsdTargetNSEqualToRootNS(filename, sch);
                // All schema errors are collected and joined with newlines into one exception
                // message.
                List<string> errors = XmlFile.ValidateFile(filename, sch);
                if (errors.Count > 0)
                {
                    throw new Exception(string.Join("\n", errors));
                }

                using (System.IO.FileStream fs = System.IO.File.OpenRead(filename))
                {
                    XmlSerializer xs = new XmlSerializer(typeof(Config));
                    cfg = (Config)xs.Deserialize(fs);
                }
                // Removes one trailing backslash only, so C:\asm\ becomes C:\asm.
                if (cfg.AssemblyPath.EndsWith("\\"))
                {
                    cfg.AssemblyPath = cfg.AssemblyPath.Remove(cfg.AssemblyPath.Length - 1);
                }
            }
            catch (Exception e)
            {
                throw new Exception("Ошибка при загрузке файла конфигурации config.xml: \n" + e.Message);
            }

            return cfg;
        }

        /// <summary>
        /// Проверяет корректность параметров загруженного файла конфигурации
        /// </summary>
        public void Check()
        {
            try
            {
                // Collects every failed path into one newline-separated message instead of
                // stopping at the first one.
                string errStr = "";
                if (!System.IO.File.Exists(AssemblyFile))
                {
                    errStr += "Не найден файл параметров сборки АФ " + AssemblyFile;
                }
                if (!System.IO.Directory.Exists(ProtocolPath))
                {
                    errStr += (errStr == "" ? "" : "\n") + "Не найден каталог для сохранения файла протокола проверок " + ProtocolPath;
                }
                // The folder check is skipped only when BaseURI is exactly the empty string; a
                // null value is still checked.
                if (BaseURI != "" && !System.IO.Directory.Exists(BaseURI))
                {
                    errStr += (errStr == "" ? "" : "\n") + "Не найден каталог проверок " + BaseURI;
                }

                if (errStr != "")
                {
                    throw new Exception(errStr);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }

    /// <summary>
    /// Server connection settings (host, port, login and password) plus the Java path and Java
    /// start options.
    /// </summary>
    public class ConfigBaseX
    {
        /// <summary>
        /// Хост сервера BaseX
        /// </summary>
        [XmlElement("Сервер", Namespace = "http://пф.рф/КМП/2018-07-17")]
        public string Host;
        /// <summary>
        /// Порт сервера BaseX
        /// </summary>
        [XmlElement("Порт", Namespace = "http://пф.рф/КМП/2018-07-17")]
        public int Port;
        /// <summary>
        /// Логин базы BaseX
        /// </summary>
        [XmlElement("Логин", Namespace = "http://пф.рф/КМП/2018-07-17")]
        public string Login;
        /// <summary>
        /// Пароль базы BaseX
        /// </summary>
        [XmlElement("Пароль", Namespace = "http://пф.рф/КМП/2018-07-17")]
        public string Password;

        /// <summary>
        /// Путь к Java
        /// </summary>
        [XmlElement("ПутьКJava", Namespace = "http://пф.рф/КМП/2018-07-17")]
        public string JavaPath;
        /// <summary>
        /// Параметры запуска Java
        /// </summary>
        [XmlElement("ПараметрыJava", Namespace = "http://пф.рф/КМП/2018-07-17")]
        public string JavaOptions;
    }

    public class ConfigErrorLineNumber
    {
        [XmlElement("Значение", Namespace = "http://пф.рф/КМП/2018-07-17")]
        public string Type;
        [XmlElement("РазмерФайлаМеньше", Namespace = "http://пф.рф/КМП/2018-07-17")]
        public ConfigErrorLineNumberFileSize FileSize;
    }

    public class ConfigErrorLineNumberFileSize
    {
        /// <summary>
        /// Value comes from the element text and Unit comes from the ЕдиницаИзмерения attribute.
        /// </summary>
        [XmlText]
        public double Value;
        [XmlAttribute("ЕдиницаИзмерения")]
        public string Unit;
    }
}
