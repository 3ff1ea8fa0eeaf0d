/*
 * Tests the two timing flags. With -bm the program prints a count and total per label after its
 * end line and saves every measurement to Benchmark.txt beside the program. With -benchmark it
 * prints each measurement on its own line, with no counts. Without a flag nothing is measured or
 * saved, and a failed save is reported on stderr.
 */
using System.IO;
using Xunit;

namespace tests
{
    /// <summary>
    /// -bm and -benchmark.
    /// </summary>
    [Collection("BaseX")]
    public class BenchmarkTests
    {
        [Fact]
        public void Bm_PrintsCountsAndSavesFullResult_BenchmarkPrintsEachMeasurement()
        {
            using (Install i = new Install())
            {
                string saved = Path.Combine(i.Bin, "Benchmark.txt");
                Output o = i.Run("-f", i.Doc("Сведения"), "-nobasex", "-bm");
                Assert.Matches(@"закончил работу[\s\S]*Main: количество 1, всего \d+ мс", o.Out);
                Assert.Contains("XQueryValidatingValFile: количество 1", o.Out);
                Assert.Contains("LoadingValFile (Сведения.xml): ", File.ReadAllText(saved));

                o = i.Run("-f", i.Doc("Сведения"), "-nobasex", "-benchmark");
                Assert.Matches(@"\nMain: \d+ мс", o.Out);
                Assert.Contains("\nLoadingValFile: ", o.Out);
                Assert.DoesNotContain("количество", o.Out);
            }
        }

        [Fact]
        public void NoFlag_NothingMeasured()
        {
            using (Install i = new Install())
            {
                File.Delete(Path.Combine(i.Bin, "Benchmark.txt"));
                Assert.DoesNotContain("Main", i.Run("help").Out);
                Assert.False(File.Exists(Path.Combine(i.Bin, "Benchmark.txt")));
            }
        }

        [Fact]
        public void SaveFailure_IsPrinted()
        {
            using (Install i = new Install())
            {
                // A folder with the file's name makes the write of Benchmark.txt fail, which
                // exercises the error message.
                Directory.CreateDirectory(Path.Combine(i.Bin, "Benchmark.txt"));
                Assert.Contains("Ошибка при сохранении результата замера времени выполнения в файл.", i.Run("help", "-bm").Err);
            }
        }
    }
}
