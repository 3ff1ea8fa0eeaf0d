using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace tests
{
    /// <summary>
    /// -c: XQuery files from a scenario, compiled by Saxon; Converter.
    /// </summary>
    public class CompileTests
    {
        [Fact]
        public void Compile_WritesXQueryAndProtocol_GoodAndBrokenCheckFile()
        {
            using (Install i = new Install())
            {
                // A second check file with a broken query joins the scenario.
                string broken = File.ReadAllText(Path.Combine(i.Album, "Проверки", "СВЕД.xml")).Replace("return local:result($x, '10 цифр', 'ИНН')", "return local:result($x, '10 цифр', 'ИНН'");
                File.WriteAllText(Path.Combine(i.Album, "Проверки", "Ошибка.xml"), broken);
                i.Edit(Path.Combine("Сценарии", "СВЕД.xml"), "    </Проверки>", "        <Проверка><Файл>\\Проверки\\Ошибка.xml</Файл></Проверка>\n    </Проверки>");
                string output = Path.Combine(i.Dir, "out");
                Directory.CreateDirectory(output);

                i.Run("-c", i.Album, Path.Combine(i.Album, "Сценарии", "СВЕД.xml"), output, "-s");

                string xquery = File.ReadAllText(Path.Combine(output, "СВЕД", "СВЕД.xquery"));
                Assert.Contains("declare variable $doc := $document/ЭДПФР;", xquery);
                Assert.Contains("doc($dictFile)//кл:Классификатор", xquery);
                Assert.True(File.Exists(Path.Combine(output, "СВЕД", "Ошибка.xquery")));
                Dictionary<string, XElement> files = XDocument.Load(Path.Combine(output, "СВЕД", "CompileProtocol.xml")).Descendants("Файл").ToDictionary(f => f.Element("ИмяФайла").Value);
                Assert.Equal("0", files["СВЕД.xquery"].Element("Результат").Element("Код").Value);
                Assert.Equal("1", files["Ошибка.xquery"].Element("Результат").Element("Код").Value);
                Assert.Matches(@"^Строка \d+: \S.*", files["Ошибка.xquery"].Descendants("Ошибка").Single().Value);
            }
        }

        [Fact]
        public void Compile_ArgumentErrors()
        {
            using (Install i = new Install())
            {
                string scenario = Path.Combine(i.Album, "Сценарии", "СВЕД.xml"), missing = Path.Combine(i.Dir, "нет");
                Assert.Contains("Недостаточное количество параметров запуска", i.Run("-c", i.Album, scenario).Err);
                Assert.Contains("Директория " + missing + " не существует", i.Run("-c", i.Album, scenario, missing, "-s").Err);
                Assert.Contains("Файл " + missing + " не существует", i.Run("-c", i.Album, missing, i.Dir, "-s").Err);
            }
        }

        [Fact]
        public void Converter_BuildsDocumentFromValuesAndSequences()
        {
            string result = validator.Converter.Convert("Список", Path.Combine(Install.Root, "tests", "data"), new Dictionary<string, object>()
            {
                { "заголовок", "Итого" },
                { "строки", new List<string>() { "а", "б" } }
            });
            Assert.Equal("<Список Заголовок=\"Итого\"><Строка>А</Строка><Строка>Б</Строка></Список>", result);
        }
    }
}
