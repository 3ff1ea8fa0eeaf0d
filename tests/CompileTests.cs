/*
 * Runs validator.exe -c with an album folder, a scenario file and an output folder. It then reads
 * the XQuery files and CompileProtocol.xml that the run writes under a subfolder named after the
 * scenario. The album copy is edited first to add a broken check file, to share one check file
 * between two scenario entries with include or exclude lists, and to make a nested check lose its
 * fitting version. A last test calls Converter.Convert directly with a template folder under
 * tests/data.
 */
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
                // Adds a second check entry to the scenario that points at the broken file, so one
                // -c run compiles both.
                i.Edit(Path.Combine("Сценарии", "СВЕД.xml"), "    </Проверки>", "        <Проверка><Файл>\\Проверки\\Ошибка.xml</Файл></Проверка>\n    </Проверки>");
                string output = Path.Combine(i.Dir, "out");
                Directory.CreateDirectory(output);

                i.Run("-c", i.Album, Path.Combine(i.Album, "Сценарии", "СВЕД.xml"), output, "-s");

                string xquery = File.ReadAllText(Path.Combine(output, "СВЕД", "СВЕД.xquery"));
                Assert.Contains("declare variable $doc := $document/ЭДПФР;", xquery);
                Assert.Contains("doc($dictFile)//кл:Классификатор", xquery);
                Assert.True(File.Exists(Path.Combine(output, "СВЕД", "Ошибка.xquery")));
                // The protocol is keyed by ИмяФайла, and Код is 0 for a file that compiled and 1
                // for a file that failed.
                Dictionary<string, XElement> files = XDocument.Load(Path.Combine(output, "СВЕД", "CompileProtocol.xml")).Descendants("Файл").ToDictionary(f => f.Element("ИмяФайла").Value);
                Assert.Equal("0", files["СВЕД.xquery"].Element("Результат").Element("Код").Value);
                Assert.Equal("1", files["Ошибка.xquery"].Element("Результат").Element("Код").Value);
                // The error text starts with the line Saxon reported, e.g. "Строка 5: ..."
                // followed by a non-blank message.
                Assert.Matches(@"^Строка \d+: \S.*", files["Ошибка.xquery"].Descendants("Ошибка").Single().Value);
            }
        }

        [Fact]
        public void Compile_CheckFileOfTwoEntries_IncludeAndExcludeLists()
        {
            using (Install i = new Install())
            {
                // Two entries share the check file: the first takes the nested check and 1.3,
                // whose query starts with spaces and "if", the second takes 1.2.
                string checks = Path.Combine("Проверки", "СВЕД.xml"), scenario = Path.Combine("Сценарии", "СВЕД.xml"), output = Path.Combine(i.Dir, "out");
                // This edit and the next wrap check 1.3's query in "if … then … else ()" with two
                // leading spaces, to see that the text is copied into the return clause unchanged.
                i.Edit(checks, "<Запрос>for $x in $doc/СВЕД/Сотрудник/Стаж", "<Запрос>  if (true()) then for $x in $doc/СВЕД/Сотрудник/Стаж");
                i.Edit(checks, "$минСтаж), '')</Запрос>", "$минСтаж), '') else ()</Запрос>");
                // The original entry gets an include list of 1.1.1 and 1.3, and a second entry for
                // the same file includes only 1.2.
                i.Edit(scenario, "            </ИспользуемыеПеременные>\n        </Проверка>", "            </ИспользуемыеПеременные>\n            <ВключаемыеПроверки><Проверка>АФ.СВЕД.1.1.1</Проверка><Проверка>АФ.СВЕД.1.3</Проверка></ВключаемыеПроверки>\n        </Проверка>\n        <Проверка><Файл>\\Проверки\\СВЕД.xml</Файл><ВключаемыеПроверки><Проверка>АФ.СВЕД.1.2</Проверка></ВключаемыеПроверки></Проверка>");
                Directory.CreateDirectory(output);

                i.Run("-c", i.Album, Path.Combine(i.Album, "Сценарии", "СВЕД.xml"), output, "-s");
                string xquery = File.ReadAllText(Path.Combine(output, "СВЕД", "СВЕД.xquery"));
                // The block named Организация must hold a check with ID 1 right after its opening
                // tag, so the nested check included by its full ID lands in its block.
                Assert.Matches("<БлокПроверок ID=\"1\" name=\"Организация\">\\s*<Проверка ID=\"1\">", xquery);
                Assert.Contains("<Проверка ID=\"2\">", xquery);
                // "return" followed by the query's own two spaces shows that leading whitespace is
                // kept, not trimmed.
                Assert.Contains("return   if (true())", xquery);
                // Only one file is compiled here, so Single finds exactly one Код element, and its
                // 0 means Saxon accepted the combined query.
                Assert.Equal("0", XDocument.Load(Path.Combine(output, "СВЕД", "CompileProtocol.xml")).Descendants("Код").Single().Value);

                // The nested check 1.1.1 loses its fitting version: listed by its full ID it stops
                // the run when included, and is left out quietly when excluded.
                i.Edit(checks, "2018-01-01</ПИ></Версия>\n                    <Запрос>for $x in $doc/СВЕД/Организация", "2019-01-01</ПИ></Версия>\n                    <Запрос>for $x in $doc/СВЕД/Организация");
                // Listed in an include list, a check with no fitting version stops the compile
                // with an error.
                Assert.Contains("Отсутствует реализация правила АФ.СВЕД.1.1.1", i.Run("-c", i.Album, Path.Combine(i.Album, "Сценарии", "СВЕД.xml"), output, "-s").Err);
                i.Edit(scenario, "<ВключаемыеПроверки><Проверка>АФ.СВЕД.1.1.1</Проверка><Проверка>АФ.СВЕД.1.3</Проверка></ВключаемыеПроверки>", "<ИсключаемыеПроверки><Проверка>АФ.СВЕД.1.1.1</Проверка></ИсключаемыеПроверки>");
                // Deleting the earlier output means the next assertion reads a file written by
                // this run.
                File.Delete(Path.Combine(output, "СВЕД", "СВЕД.xquery"));
                Assert.DoesNotContain("Отсутствует реализация", i.Run("-c", i.Album, Path.Combine(i.Album, "Сценарии", "СВЕД.xml"), output, "-s").Err);
                // With the exclude list the first entry keeps its other checks, so the output
                // numbers at least three checks.
                Assert.Contains("<Проверка ID=\"3\">", File.ReadAllText(Path.Combine(output, "СВЕД", "СВЕД.xquery")));
            }
        }

        [Fact]
        public void Compile_ArgumentErrors()
        {
            using (Install i = new Install())
            {
                string scenario = Path.Combine(i.Album, "Сценарии", "СВЕД.xml"), missing = Path.Combine(i.Dir, "нет");
                // Only two of the three arguments -c needs are given.
                Assert.Contains("Недостаточное количество параметров запуска", i.Run("-c", i.Album, scenario).Err);
                // The output folder is missing here, and in the next call the scenario file is
                // missing.
                Assert.Contains("Директория " + missing + " не существует", i.Run("-c", i.Album, scenario, missing, "-s").Err);
                Assert.Contains("Файл " + missing + " не существует", i.Run("-c", i.Album, missing, i.Dir, "-s").Err);
            }
        }

        [Fact]
        public void Converter_BuildsDocumentFromValuesAndSequences()
        {
            // Worked example: with the Список template in tests/data, the value under "заголовок"
            // becomes attribute Заголовок="Итого", and the list "а", "б" becomes two Строка
            // elements whose text comes out capitalised, "А" and "Б".
            string result = validator.Converter.Convert("Список", Path.Combine(Install.Root, "tests", "data"), new Dictionary<string, object>()
            {
                { "заголовок", "Итого" },
                { "строки", new List<string>() { "а", "б" } }
            });
            Assert.Equal("<Список Заголовок=\"Итого\"><Строка>А</Строка><Строка>Б</Строка></Список>", result);
        }
    }
}
