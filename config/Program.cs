/*
 * Takes nine positional command-line arguments, makes sure the three directories named by the
 * first three exist, and writes config.xml in code page 1251 beside the running executable.
 * Optional arguments that are passed but empty are replaced with built-in defaults. It then adds
 * allow rules to that executable's directory: full control for the current Windows user when the
 * fourth argument is exactly "0", otherwise modify rights for the Everyone group. Any exception
 * along the way, including too few arguments, is caught and reported on the console.
 */
using System;
using System.IO;
using System.Xml;
using System.Windows.Forms;
using System.Text;
using System.Security.AccessControl;
using System.Security.Principal;

namespace config {

    internal class Program {

        static void Main(string[] args) {
            try {

                // Defaults apply only when an optional argument is present but empty; an empty
                // Condition argument, for example, writes DefaultCondition instead.
                string DefaultCondition = "Условие";
                string DefaultMaxFileSize = "10";
                string DefaultUnit = "Мбайт";
                string DefaultJavaPath = "java";
                string DefaultJavaParameters = "-Xmx1200m";

                // All nine indices are read before anything is created, so with fewer than nine
                // arguments an IndexOutOfRangeException goes to the catch block and no directory
                // or file is touched.
                string WorkPath = args[0];
                string ProtocolPath = args[1];
                string CheckPath = args[2];
                string Flag = args[3];
                string Condition = args[4];
                string MaxFileSize = args[5];
                string Unit = args[6];
                string JavaPath = args[7];
                string JavaParameters = args[8];

                // Directory.CreateDirectory also creates missing parent directories, and an
                // existing directory is left as it is.
                if (!Directory.Exists(WorkPath)) {
                    Directory.CreateDirectory(WorkPath);
                }
                if (!Directory.Exists(ProtocolPath)) {
                    Directory.CreateDirectory(ProtocolPath);
                }
                if (!Directory.Exists(CheckPath)) {
                    Directory.CreateDirectory(CheckPath);
                }

                // Both the config file and the access rules target the directory of the running
                // executable, not the current working directory.
                string PathToExe = new FileInfo(Application.ExecutablePath).DirectoryName;
                // The writer overwrites any existing config.xml, and WriteStartDocument declares
                // the 1251 encoding in the XML header.
                XmlTextWriter XmlTextWriter = new XmlTextWriter(PathToExe + "\\config.xml", Encoding.GetEncoding(1251));

                XmlTextWriter.Indentation = 4;
                XmlTextWriter.Formatting = Formatting.Indented;
                XmlTextWriter.WriteStartDocument();
                XmlTextWriter.WriteStartElement("КонфигурацияМодуляПроверки");
                XmlTextWriter.WriteAttributeString("xmlns", "http://пф.рф/КМП/2018-07-17");
                XmlTextWriter.WriteElementString("КаталогПротоколов", ProtocolPath);
                XmlTextWriter.WriteElementString("КаталогСборки", WorkPath);
                XmlTextWriter.WriteElementString("КаталогПроверки", CheckPath);
                XmlTextWriter.WriteElementString("ПреобразованиеУПП", "PPtoHTML_POPD.xsl");
                // Connection settings and the Java options share one child element, and only the
                // two Java values come from arguments.
                XmlTextWriter.WriteStartElement("ПараметрыBaseX");
                XmlTextWriter.WriteElementString("Сервер", "localhost");
                XmlTextWriter.WriteElementString("Порт", "1984");
                XmlTextWriter.WriteElementString("Логин", "admin");
                XmlTextWriter.WriteElementString("Пароль", "admin");
                XmlTextWriter.WriteElementString("ПутьКJava", String.IsNullOrEmpty(JavaPath) ? DefaultJavaPath : JavaPath);
                XmlTextWriter.WriteElementString("ПараметрыJava", String.IsNullOrEmpty(JavaParameters) ? DefaultJavaParameters : JavaParameters);
                // Each WriteEndElement closes the most recently opened element, so the order of
                // these calls fixes the nesting.
                XmlTextWriter.WriteEndElement();
                XmlTextWriter.WriteStartElement("ВыводитьНомерОшибочнойСтроки");
                XmlTextWriter.WriteElementString("Значение", String.IsNullOrEmpty(Condition) ? DefaultCondition : Condition);
                // The attribute must be written before WriteString, because attributes can only
                // follow the start tag. With empty sixth and seventh arguments, the element gets
                // DefaultUnit as the attribute and 10 as its text.
                XmlTextWriter.WriteStartElement("РазмерФайлаМеньше");
                XmlTextWriter.WriteAttributeString("ЕдиницаИзмерения", String.IsNullOrEmpty(Unit) ? DefaultUnit : Unit);
                XmlTextWriter.WriteString(String.IsNullOrEmpty(MaxFileSize) ? DefaultMaxFileSize : MaxFileSize);
                XmlTextWriter.WriteEndElement();
                // This closes ВыводитьНомерОшибочнойСтроки, so the size element is nested inside
                // it; the next call closes the root.
                XmlTextWriter.WriteEndElement();
                XmlTextWriter.WriteEndElement();
                XmlTextWriter.WriteEndDocument();
                // Close releases the file before the directory's permissions are changed.
                XmlTextWriter.Flush();
                XmlTextWriter.Close();

                // Only the exact string "0" selects the per-user branch; any other value,
                // including an empty one, grants rights to Everyone.
                if (Flag == "0") {

                    //***************************************************************
                    // Выдача прав только текущему пользователю
                    //***************************************************************

                    WindowsIdentity Identity = WindowsIdentity.GetCurrent();
                    // Rules are added to the security descriptor read here, so existing entries
                    // stay in place.
                    DirectorySecurity Security = Directory.GetAccessControl(PathToExe);

                    // Three rules are added: inherited by subfolders, inherited by files, and one
                    // for the folder itself.
                    Security.AddAccessRule(new FileSystemAccessRule(Identity.Name, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit, PropagationFlags.InheritOnly, AccessControlType.Allow));
                    Security.AddAccessRule(new FileSystemAccessRule(Identity.Name, FileSystemRights.FullControl, InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly, AccessControlType.Allow));
                    Security.AddAccessRule(new FileSystemAccessRule(Identity.Name, FileSystemRights.FullControl, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));

                    // Nothing changes on disk until SetAccessControl writes the modified
                    // descriptor back. If the process may not change the directory's permissions,
                    // it throws and the catch block reports the error.
                    Directory.SetAccessControl(PathToExe, Security);

                } else {

                    //***************************************************************
                    // Выдача прав всем
                    //***************************************************************

                    DirectorySecurity Security = Directory.GetAccessControl(PathToExe);
                    // WorldSid with a null domain gives the Everyone group's identifier, whatever
                    // language the system uses for account names.
                    SecurityIdentifier NewSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

                    // Everyone may read, run, write and delete, as validator.exe does beside itself,
                    // but not change the rights or take ownership.
                    Security.AddAccessRule(new FileSystemAccessRule(NewSid, FileSystemRights.Modify, InheritanceFlags.ContainerInherit, PropagationFlags.InheritOnly, AccessControlType.Allow));
                    Security.AddAccessRule(new FileSystemAccessRule(NewSid, FileSystemRights.Modify, InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly, AccessControlType.Allow));
                    Security.AddAccessRule(new FileSystemAccessRule(NewSid, FileSystemRights.Modify, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));

                    Directory.SetAccessControl(PathToExe, Security);
                }
            } catch (Exception Exception) {
                // By the time an access-rule step fails, config.xml has already been written, so
                // the file can exist even when this message appears.
                Console.WriteLine("Ошибка во время настройки модуля проверки:");
                Console.WriteLine(Exception.Message);
                Console.WriteLine("\nОбратитесь к разработчикам и переустановите программу!");
                // Console.Read keeps the console open until input arrives, so the message can be
                // read.
                Console.Read();
            }
        }
    }
}
