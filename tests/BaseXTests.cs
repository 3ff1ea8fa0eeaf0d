/*
 * Runs validator.exe in a fresh Install copy and checks how it handles the BaseX server on
 * localhost port 1984: stopping and starting it through -stopbasex and -startbasex, failing with a
 * message when -nobasex finds no server, dropping the databases a run creates, and mapping file
 * names to database names with Utils.GetDBName. The BaseX collection fixture starts the server
 * once for all these tests, so a test that stops it starts it again before it ends.
 */
using Xunit;

namespace tests
{
    /// <summary>
    /// -startbasex, -stopbasex, -nobasex and the databases of a run.
    /// </summary>
    [Collection("BaseX")]
    public class BaseXTests
    {
        [Fact]
        public void StopAndStart_ThroughTheProgram()
        {
            using (Install i = new Install())
            {
                i.Run("-stopbasex", "-s");
                Assert.False(Install.BaseXListening());
                // Without -nobasex the run starts the server and stops it again.
                i.Run("-f", i.Doc("Сведения"), "-s");
                Assert.Contains("АФ.СВЕД.1.4", i.ProtocolText());
                Assert.False(Install.BaseXListening());
                i.Run("-startbasex", "-s");
                Assert.True(Install.BaseXListening());
            }
        }

        [Fact]
        public void NoServer_ConnectionRefused_NoProtocol()
        {
            using (Install i = new Install())
            {
                i.Run("-stopbasex", "-s");
                try
                {
                    // With -nobasex the run does not start a server itself, so with the server
                    // stopped the connection is refused, the error goes to stderr and no protocol
                    // file is written.
                    Assert.Contains("Не установлено соединение с сервером BaseX.", i.Run("-f", i.Doc("Сведения"), "-nobasex", "-s").Err);
                    Assert.Empty(i.ProtocolFiles());
                }
                finally
                {
                    i.Run("-startbasex", "-s");
                }
            }
        }

        [Fact]
        public void CyrillicDatabases_AreCreatedAndDropped()
        {
            using (Install i = new Install())
            {
                // Сведения.xml and the load-file variable $должности each get a database.
                i.Run("-f", i.Doc("Сведения"), "-nobasex", "-s");
                Assert.Equal("00", Install.Check(i.Protocol(), "АФ.СВЕД.1.2").Element(Install.Upp + "КодРезультата").Value);
                BaseXClient.Session s = new BaseXClient.Session("localhost", 1984, "admin", "admin");
                string list = s.Execute("list");
                s.Close();
                // The list is searched for the mapped names because databases are created under
                // GetDBName's ASCII form, not under the Cyrillic file or variable name.
                Assert.DoesNotContain(validator.Utils.GetDBName("Сведения.xml"), list);
                Assert.DoesNotContain(validator.Utils.GetDBName("должности"), list);
            }
        }

        [Fact]
        public void DBName_IsAsciiAndDistinct()
        {
            Assert.Matches("^[A-Za-z0-9_]+$", validator.Utils.GetDBName("Тест.xml"));
            // Each pair differs only in punctuation or in text that a simple character mapping
            // could turn into the other, and the test requires the resulting names to stay
            // different.
            Assert.NotEqual(validator.Utils.GetDBName("Тест.xml"), validator.Utils.GetDBName("Тест_xml"));
            Assert.NotEqual(validator.Utils.GetDBName("a_002Exml"), validator.Utils.GetDBName("a.xml"));
        }
    }
}
