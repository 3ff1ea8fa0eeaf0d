/*
 * Runs the validator program end to end through Install, using -f on one sample document or -d on
 * the sample folder, always with -nobasex and -s, and then reads what the run left behind. Each
 * test builds its own Install in a using block. Some tests first change album or config files with
 * Edit or Config, then call Run and inspect stdout and stderr through Output, or the protocol
 * through Protocol, ProtocolText and ProtocolFiles. Results are found by check ID, and the result
 * code is compared as text, with "00" for a passing check. The class is in the "BaseX" collection,
 * so xunit runs it one test at a time with the rest of that collection.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace tests
{
    /// <summary>
    /// -f and -d on the sample album, with their flags.
    /// </summary>
    [Collection("BaseX")]
    public class ValidationTests
    {
        /// <summary>
        /// The checks the sample album runs on the passing document. The first test expects each of
        /// them to report "00".
        /// </summary>
        private static readonly string[] CheckIds = { "АФ.КСФ.1.1", "АФ.СХ.1.1", "АФ.СВЕД.1.1.1", "АФ.СВЕД.1.2", "АФ.СВЕД.1.3", "АФ.СВЕД.1.4" };

        /// <summary>
        /// Returns the text of the direct child with this name in the Install.Upp namespace, or
        /// null when there is none, so a test can assert that an optional field was left out.
        /// </summary>
        private static string Value(XElement e, string name)
        {
            XElement child = e.Element(Install.Upp + name);
            return child == null ? null : child.Value;
        }

        [Fact]
        public void PassingDocument_AllChecks00_NameAndSystemInfoFromSupp()
        {
            using (Install i = new Install())
            {
                i.Run("-f", i.Doc("Сведения"), "-nobasex", "-s");
                // Assert.Single also proves that exactly one protocol was written. Its name must
                // be УПП_, the fixed ten-digit number, eight digits, 32 lowercase hex characters
                // and .xml.
                Assert.Matches(@"^УПП_7701234567_\d{8}_[0-9a-f]{32}\.xml$", Path.GetFileName(Assert.Single(i.ProtocolFiles())));
                XDocument upp = i.Protocol();
                foreach (string id in CheckIds)
                {
                    Assert.Equal("00", Value(Install.Check(upp, id), "КодРезультата"));
                }
                // The checked document is recorded with its form code, and the system elements in
                // the af namespace carry exact values.
                Assert.Equal("СВЕД", (string)upp.Descendants(Install.Upp + "ПроверяемыйДокумент").Single().Attribute("КодФормы"));
                XNamespace af = "http://пф.рф/АФ/2017-08-21";
                Assert.Equal("15", upp.Descendants(af + "Документ").Single().Element(af + "Номер").Value);
                Assert.Equal("ООО Ромашка", upp.Descendants(af + "Организация").Single().Value);
            }
        }

        [Fact]
        public void ConstructorBreakingItsSchema_VersionsDisagree()
        {
            using (Install i = new Install())
            {
                // Renaming the closing tags "Схема>" to "Схемы>" makes КАФ.xml fail its own
                // schema. The run must warn, report the version mismatch and write no protocol.
                i.Edit("КАФ.xml", "Схема>", "Схемы>");
                Output o = i.Run("-f", i.Doc("Сведения"), "-nobasex", "-s");
                Assert.Contains("Внимание! Файл КАФ.xml не прошел валидацию по схеме!", o.Err);
                Assert.Contains("- Версия модуля проверки 1.0.0 не соответствует версии альбома форматов", o.Err);
                Assert.Empty(i.ProtocolFiles());
            }
        }

        [Fact]
        public void BrokenChecks_ErrorsWithPathLineExpectedValueAndObject()
        {
            using (Install i = new Install())
            {
                i.Run("-f", i.Doc("Сведения_ошибки_проверок"), "-nobasex", "-s");
                XDocument upp = i.Protocol();

                XElement inn = Install.Check(upp, "АФ.СВЕД.1.1.1");
                Assert.Equal("50", Value(inn, "КодРезультата"));
                XElement error = inn.Descendants(Install.Upp + "Ошибка").Single();
                Assert.Equal("8", Value(error, "Строка"));
                Assert.Equal("ЭДПФР/СВЕД/Организация/ИНН", Value(error, "ПутьДоЭлемента"));
                Assert.Equal("10 цифр", Value(error, "ОжидаемоеЗначение"));
                Assert.Equal("ИНН", error.Descendants(Install.Upp + "Наименование").Single().Value);
                Assert.Equal("770123456", error.Descendants(Install.Upp + "Значение").Single().Value);
                // The nested block is written inside its parent.
                Assert.Equal("Организация", (string)inn.Parent.Attribute("Название"));
                // The grandparent is the top-level block, so the nesting goes two levels deep.
                Assert.Equal("Проверка сведений", (string)inn.Parent.Parent.Attribute("Название"));

                // A check that returns only the path: no expected value, no object.
                error = Install.Check(upp, "АФ.СВЕД.1.2").Descendants(Install.Upp + "Ошибка").Single();
                Assert.Equal("18", Value(error, "Строка"));
                Assert.Equal("ЭДПФР/СВЕД/Сотрудник[2]/КодДолжности", Value(error, "ПутьДоЭлемента"));
                Assert.Null(Value(error, "ОжидаемоеЗначение"));
                Assert.Null(Value(error, "Объект"));

                // An object without a name gives only its value.
                XElement staj = Install.Check(upp, "АФ.СВЕД.1.3");
                // The code comes from the check's own result type, so a failing check can report
                // 30 instead of 50.
                Assert.Equal("30", Value(staj, "КодРезультата"));
                Assert.Equal("0", staj.Descendants(Install.Upp + "Значение").Single().Value);
                Assert.Empty(staj.Descendants(Install.Upp + "Наименование"));

                // The external $dictFile classifier is read.
                Assert.Equal("ЭДПФР/СВЕД/КодРегиона", Install.Check(upp, "АФ.СВЕД.1.4").Descendants(Install.Upp + "ПутьДоЭлемента").Single().Value);
            }
        }

        [Fact]
        public void LineNumbersOff_EmptyLinesAndBaseXChecksWellFormedness()
        {
            // The constructor argument switches error line numbers off, and the run announces this
            // on stdout.
            using (Install i = new Install("Никогда"))
            {
                Output o = i.Run("-f", i.Doc("Сведения_ошибки_проверок"), "-nobasex", "-s");
                Assert.Contains("Вывод номера ошибочной строки ОТКЛЮЧЕН", o.Out);
                // Every Строка element is still written but is empty, because EvaluationContext
                // stores "" for each error when line numbers are off.
                Assert.All(i.Protocol().Descendants(Install.Upp + "Строка"), e => Assert.Equal("", e.Value));

                // The first protocol is deleted so that the next run's protocol is the only file
                // left to read.
                File.Delete(Assert.Single(i.ProtocolFiles()));
                i.Run("-f", i.Doc("Сведения_не_xml"), "-nobasex", "-s");
                // A document that is not well-formed still yields check КСФ.1.1 with code 50, and
                // its description names Наименование.
                Assert.Matches("АФ.КСФ.1.1\">\\s*<УПП:ОписаниеПроверки>[^<]*Наименование[^<]*</УПП:ОписаниеПроверки>\\s*<УПП:КодРезультата>50<", i.ProtocolText());
            }
        }

        [Fact]
        public void SchemaError_ListedAndPrinted()
        {
            using (Install i = new Install())
            {
                Output o = i.Run("-f", i.Doc("Сведения_ошибка_схемы"), "-nobasex", "-s");
                Assert.Contains("Ошибка при проверке файла Сведения_ошибка_схемы.xml на соответствие XSD-схеме:", o.Out);
                Assert.Contains("ПЯТЬ", o.Out);
                Assert.Contains("Внимание! Файл Сведения_ошибка_схемы.xml не прошел валидацию по схеме!", o.Err);
                // A failed schema check gives a protocol whose name starts with EVVIZO_УППО_ and
                // does not follow the УПП_ pattern of the passing run.
                Assert.StartsWith("EVVIZO_УППО_", Path.GetFileName(Assert.Single(i.ProtocolFiles())));
                string text = i.ProtocolText();
                Assert.Matches("АФ.СХ.1.1\">\\s*<УПП:ОписаниеПроверки>Строка 4[^<]*ПЯТЬ[^<]*</УПП:ОписаниеПроверки>\\s*<УПП:КодРезультата>50<", text);
                // Once the schema check fails, no СВЕД check is recorded.
                Assert.DoesNotContain("АФ.СВЕД", text);
            }
        }

        [Fact]
        public void NotWellFormed_ListedAndPrinted()
        {
            using (Install i = new Install())
            {
                Output o = i.Run("-f", i.Doc("Сведения_не_xml"), "-nobasex", "-s");
                // Captures the description of КСФ.1.1. If the pattern does not match, the capture
                // is "", the next assertion fails, and the vacuous Contains check that follows
                // never runs.
                string message = Regex.Match(i.ProtocolText(), "АФ.КСФ.1.1\">\\s*<УПП:ОписаниеПроверки>([^<]+)</УПП:ОписаниеПроверки>\\s*<УПП:КодРезультата>50<").Groups[1].Value;
                Assert.Contains("Наименование", message);
                // The same message must also appear on stdout.
                Assert.Contains(message, o.Out);
            }
        }

        [Fact]
        public void ChecksWithoutFittingVersion_ExcludedAreLeftOut_IncludedStopTheRun()
        {
            using (Install i = new Install())
            {
                // The nested check 1.1.1 and the top-level check 1.3 lose their fitting versions.
                string checks = Path.Combine("Проверки", "СВЕД.xml"), scenario = Path.Combine("Сценарии", "СВЕД.xml");
                // Both edits move a "2018-01-01" version date to "2019-01-01". The query text and
                // the indentation pick the nested check over Организация and the top-level check
                // over Сотрудник/Стаж.
                i.Edit(checks, "2018-01-01</ПИ></Версия>\n                    <Запрос>for $x in $doc/СВЕД/Организация", "2019-01-01</ПИ></Версия>\n                    <Запрос>for $x in $doc/СВЕД/Организация");
                i.Edit(checks, "2018-01-01</ПИ></Версия>\n                <Запрос>for $x in $doc/СВЕД/Сотрудник/Стаж", "2019-01-01</ПИ></Версия>\n                <Запрос>for $x in $doc/СВЕД/Сотрудник/Стаж");
                // Listing both IDs under ИсключаемыеПроверки should make the run skip them
                // quietly.
                i.Edit(scenario, "            </ИспользуемыеПеременные>", "            </ИспользуемыеПеременные>\n            <ИсключаемыеПроверки><Проверка>АФ.СВЕД.1.1.1</Проверка><Проверка>АФ.СВЕД.1.3</Проверка></ИсключаемыеПроверки>");
                Output o = i.Run("-f", i.Doc("Сведения"), "-nobasex", "-s");
                Assert.DoesNotContain("Отсутствует реализация", o.Err);
                XDocument upp = i.Protocol();
                Assert.Equal("00", Value(Install.Check(upp, "АФ.СВЕД.1.2"), "КодРезультата"));
                // Excluded checks are missing from the protocol entirely, not written with some
                // code, while 1.2 still passes.
                Assert.DoesNotContain(upp.Descendants(Install.Upp + "Проверка"), e => (string)e.Attribute("ID") == "АФ.СВЕД.1.1.1" || (string)e.Attribute("ID") == "АФ.СВЕД.1.3");

                File.Delete(Assert.Single(i.ProtocolFiles()));
                // Renaming the tags turns the exclusion list into an inclusion list. A listed
                // check with no fitting version must now stop the run, and 1.1.1 is named first.
                i.Edit(scenario, "ИсключаемыеПроверки>", "ВключаемыеПроверки>");
                Assert.Contains("Отсутствует реализация правила АФ.СВЕД.1.1.1", i.Run("-f", i.Doc("Сведения"), "-nobasex", "-s").Err);
            }
        }

        [Fact]
        public void QueryRejectedByBaseX_IsReportedAndNextCheckRuns()
        {
            using (Install i = new Install())
            {
                // Appending " +" after the predicate makes the query of check 1.2 invalid. BaseX
                // rejects it, and EvaluationContext records the error and moves on.
                i.Edit(Path.Combine("Проверки", "СВЕД.xml"), "$должности/кл:Классификатор/кл:Запись/кл:Код)]", "$должности/кл:Классификатор/кл:Запись/кл:Код)] +");
                Output o = i.Run("-f", i.Doc("Сведения"), "-nobasex", "-s");
                Assert.Contains("Ошибки при валидации файла Сведения.xml:", o.Out);
                Assert.Contains("АФ.СВЕД.1.2: ", o.Out);
                XDocument upp = i.Protocol();
                // The rejected check leaves no entry in the protocol, and the check after it still
                // runs and passes.
                Assert.DoesNotContain(upp.Descendants(Install.Upp + "Проверка"), e => (string)e.Attribute("ID") == "АФ.СВЕД.1.2");
                Assert.Equal("00", Value(Install.Check(upp, "АФ.СВЕД.1.3"), "КодРезультата"));
            }
        }

        [Fact]
        public void DirectoryValidate_OneProtocolPerFile_AllAddsSubfolders()
        {
            using (Install i = new Install())
            {
                Directory.CreateDirectory(Path.Combine(i.Album, "Документы", "Архив"));
                // The ".XML" copy in a subfolder tests that -all finds subfolders and upper-case
                // extensions.
                File.Copy(i.Doc("Сведения"), Path.Combine(i.Album, "Документы", "Архив", "Сведения.XML"));
                i.Run("-d", Path.Combine(i.Album, "Документы"), "-nobasex", "-s");
                // Without -all, only the four documents directly in Документы are validated.
                Assert.Equal(4, i.ProtocolFiles().Length);
                i.Run("-d", Path.Combine(i.Album, "Документы"), "-nobasex", "-s", "-all");
                // Protocols from both runs remain, so 4 + 5 = 9: the four documents plus the copy
                // in Архив.
                Assert.Equal(9, i.ProtocolFiles().Length);
            }
        }

        [Fact]
        public void SingleProtocol_AllFilesInOne()
        {
            using (Install i = new Install())
            {
                // With -sp, every document in the folder is written into one protocol, with one
                // Файл element each.
                i.Run("-d", Path.Combine(i.Album, "Документы"), "-nobasex", "-s", "-sp");
                string text = i.ProtocolText();
                foreach (string doc in new[] { "Сведения", "Сведения_ошибки_проверок", "Сведения_ошибка_схемы", "Сведения_не_xml" })
                {
                    Assert.Contains("<УПП:Файл ИмяФайла=\"" + doc + ".xml\" />", text);
                }
            }
        }

        [Fact]
        public void OnlyErrors_Drops00Results()
        {
            using (Install i = new Install())
            {
                i.Run("-f", i.Doc("Сведения_ошибки_проверок"), "-nobasex", "-s", "-oe");
                string text = i.ProtocolText();
                // -oe drops every "00" result, but failing checks such as 1.2 remain.
                Assert.DoesNotContain("<УПП:КодРезультата>00<", text);
                Assert.Contains("АФ.СВЕД.1.2", text);
            }
        }

        [Fact]
        public void FullPath_WritesFullFileName()
        {
            using (Install i = new Install())
            {
                i.Run("-f", i.Doc("Сведения"), "-nobasex", "-s", "-fp");
                // -fp stores the full path passed to -f as the file name.
                Assert.Contains("ИмяФайла=\"" + i.Doc("Сведения") + "\"", i.ProtocolText());
            }
        }

        [Fact]
        public void CurrentPath_SavesBesideTheFile()
        {
            using (Install i = new Install())
            {
                // With -cp, nothing goes to the protocols folder. The protocol lands in the
                // validated file's folder, the one FileValidate sets as the protocol Path.
                i.Run("-f", i.Doc("Сведения"), "-nobasex", "-s", "-cp");
                Assert.Empty(i.ProtocolFiles());
                Assert.Contains("АФ.СВЕД.1.4", i.ProtocolText(Path.Combine(i.Album, "Документы")));
            }
        }

        [Fact]
        public void UserProtocolPath_SavesThereOrReportsMissingFolder()
        {
            using (Install i = new Install())
            {
                string dir = Path.Combine(i.Dir, "мои");
                // A missing -up folder is reported with its path before anything is written.
                Assert.Contains("Не найден каталог (" + dir + ") для сохранения файла протокола проверок, установленный флагом -up", i.Run("-f", i.Doc("Сведения"), "-nobasex", "-s", "-up:" + dir).Err);
                Directory.CreateDirectory(dir);
                i.Run("-f", i.Doc("Сведения"), "-nobasex", "-s", "-up:" + dir);
                Assert.Empty(i.ProtocolFiles());
                Assert.Contains("АФ.СВЕД.1.4", i.ProtocolText(dir));
            }
        }

        [Fact]
        public void UserAlbumPath_ReplacesConfiguredAlbum()
        {
            using (Install i = new Install())
            {
                string empty = Path.Combine(i.Dir, "empty");
                Directory.CreateDirectory(empty);
                // The album setting points at an empty folder, so the build parameters file cannot
                // be found.
                i.Config(empty, i.Protocols, Path.Combine(i.Dir, "checks"), "1", "", "", "", "", "");
                Assert.Contains("Не найден файл параметров сборки АФ", i.Run("-f", i.Doc("Сведения"), "-nobasex", "-s").Err);
                // -ua overrides the configured album for this run only, and validation then
                // succeeds.
                i.Run("-f", i.Doc("Сведения"), "-nobasex", "-s", "-ua:" + i.Album);
                Assert.Contains("АФ.СВЕД.1.4", i.ProtocolText());
            }
        }

        [Fact]
        public void OutFlag_PrintsProtocolPath()
        {
            using (Install i = new Install())
            {
                Output o = i.Run("-f", i.Doc("Сведения"), "-nobasex", "-s", "-out");
                // The program joins the folder and the name with a backslash.
                Assert.Contains("upp|" + i.Protocols + "\\" + Path.GetFileName(Assert.Single(i.ProtocolFiles())), o.Out);
            }
        }

        [Fact]
        public void MissingFileOrFolder_ErrorAndNoProtocol()
        {
            using (Install i = new Install())
            {
                // A missing file for -f and a missing folder for -d each print their own error.
                Assert.Contains("Файл " + i.Doc("Нет") + " не существует", i.Run("-f", i.Doc("Нет"), "-nobasex", "-s").Err);
                Assert.Contains("Директория " + i.Doc("Нет") + " не существует", i.Run("-d", i.Doc("Нет"), "-nobasex", "-s").Err);
                Assert.Empty(i.ProtocolFiles());
                // After the failed runs the BaseX server is still accepting connections.
                Assert.True(Install.BaseXListening());
            }
        }
    }
}
