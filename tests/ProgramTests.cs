/*
 * Runs validator.exe and config.exe in a fresh Install copy. It checks the help text and its
 * version lines, the -s and -e flags, and the messages for an unknown mode or flag. It also checks
 * what config.exe writes, and what Init reports when the album lacks a file, an assembly file has
 * the wrong version, or config.xml breaks its schema. Each test looks at stdout, stderr or the
 * protocol folder. Init failures stop the run before help is printed.
 */
using System.IO;
using System.Text;
using Xunit;

namespace tests
{
    /// <summary>
    /// help, mode and flag errors, config.exe, Init on the album.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Both no arguments and "?" select help, and neither may write a protocol or an error.
        /// </summary>
        [Theory]
        [InlineData()]
        [InlineData("?")]
        public void Help_PrintsUsageWithVersion(params string[] args)
        {
            using (Install i = new Install())
            {
                Output o = i.Run(args);
                // The version appears twice: in the start line and in the help text itself.
                Assert.Contains("Модуль проверки (версия 1.0.0) запущен", o.Out);
                Assert.Contains("Модуль проверки версии 1.0.0", o.Out);
                Assert.Contains("Формат запуска: validator.exe mode", o.Out);
                // The compile mode is shown as the program takes it, with a Latin c.
                Assert.Contains("\n-c arg1 arg2 arg3", o.Out);
                Assert.DoesNotContain("Ошибка", o.Err);
                Assert.Empty(i.ProtocolFiles());
            }
        }

        [Fact]
        public void QuietFlag_DropsStartAndEndLines()
        {
            using (Install i = new Install())
            {
                Output o = i.Run("help", "-s");
                Assert.Contains("Формат запуска", o.Out);
                Assert.DoesNotContain("запущен", o.Out);
                Assert.DoesNotContain("закончил работу", o.Out);
            }
        }

        [Fact]
        public void EncodingFlag_WritesWindows1251()
        {
            using (Install i = new Install())
            {
                // With -e stdout is Windows-1251, so it decodes correctly here. The next call
                // writes the default encoding, and reading that as 1251 garbles the Cyrillic text,
                // so the search fails.
                Assert.Contains("Формат запуска", i.Start("validator.exe", Encoding.GetEncoding(1251), "help", "-e").Out);
                Assert.DoesNotContain("Формат запуска", i.Start("validator.exe", Encoding.GetEncoding(1251), "help").Out);
            }
        }

        [Fact]
        public void UnknownMode_IsReported()
        {
            using (Install i = new Install())
            {
                Assert.Contains("Неизвестный режим запуска модуля проверки: -x", i.Run("-x").Err);
            }
        }

        [Fact]
        public void UnknownFlag_IsReported()
        {
            using (Install i = new Install())
            {
                // An unknown flag is rejected before the mode runs, so no help text appears.
                Output o = i.Run("help", "-zz");
                Assert.Contains("Неизвестный параметр запуска -zz", o.Err);
                Assert.DoesNotContain("Формат запуска", o.Out);
            }
        }

        [Fact]
        public void Config_CreatesFoldersAndWritesDefaults()
        {
            using (Install i = new Install())
            {
                string protocols = Path.Combine(i.Dir, "new", "upp"), checks = Path.Combine(i.Dir, "new", "checks");
                // Folders under "new" do not exist yet, so the test shows config.exe creating
                // them. The other arguments follow the call Install makes, except the fourth.
                Output o = i.Config(i.Album, protocols, checks, "0", "", "", "", "", "");
                // The folder rights step uses Windows ACLs, which Mono does not support.
                Assert.Contains("Operation is not supported on this platform", o.Out);
                Assert.True(Directory.Exists(protocols));
                Assert.True(Directory.Exists(checks));
                // config.xml is written in Windows-1251, so it must be read with that encoding for
                // the Cyrillic tags to match.
                string config = File.ReadAllText(Path.Combine(i.Bin, "config.xml"), Encoding.GetEncoding(1251));
                Assert.Contains("<КаталогПротоколов>" + protocols + "</КаталогПротоколов>", config);
                Assert.Contains("<Значение>Условие</Значение>", config);
                Assert.Contains("<РазмерФайлаМеньше ЕдиницаИзмерения=\"Мбайт\">10</РазмерФайлаМеньше>", config);
                Assert.Contains("<ПутьКJava>java</ПутьКJava>", config);
                Assert.Contains("<ПараметрыJava>-Xmx1200m</ПараметрыJava>", config);
                // validator.exe loads it: the КМП schema accepts it and Init passes.
                Assert.Contains("Формат запуска", i.Run("help").Out);
            }
        }

        [Fact]
        public void Init_ReportsMissingAlbumFile()
        {
            using (Install i = new Install())
            {
                // Without КАФ.xml Init fails before the mode runs.
                File.Delete(Path.Combine(i.Album, "КАФ.xml"));
                Output o = i.Run("help", "-s");
                Assert.Contains("Не найден файл-конструктор", o.Err);
                Assert.DoesNotContain("Формат запуска", o.Out);
            }
        }

        [Fact]
        public void Init_RejectsAssemblyFileOfAnotherVersion()
        {
            using (Install i = new Install())
            {
                // Removing the version number from the album's assembly file makes Init reject the
                // album as the wrong version.
                i.Edit("EVVIZO_НМП_20180527_6f1c2a9e-3b7d-4c1a-9e2f-5a8b7c6d4e3f.xml", "<УТ:Номер>1.0.0</УТ:Номер>", "");
                Assert.Contains("Модуль проверки настроен на неподходящую версию альбома форматов", i.Run("help", "-s").Err);
            }
        }

        [Fact]
        public void Init_RejectsConfigThatBreaksItsSchema()
        {
            using (Install i = new Install())
            {
                string config = Path.Combine(i.Bin, "config.xml");
                // Writing back in Windows-1251 keeps the file readable, so only the non-numeric
                // port fails the schema check.
                File.WriteAllText(config, File.ReadAllText(config, Encoding.GetEncoding(1251)).Replace("<Порт>1984</Порт>", "<Порт>порт</Порт>"), Encoding.GetEncoding(1251));
                Assert.Contains("Ошибка при загрузке файла конфигурации config.xml", i.Run("help", "-s").Err);
            }
        }
    }
}
