/*
 * Entry point of the console tool. It first scans all arguments for the global flags -s, -e, -bm
 * and -benchmark, then sets the console encoding and benchmark switch. Next it asks a Controller
 * for the action named by the first argument and runs it with the full argument list. Any
 * exception is logged and written to stderr. The finally block always flushes the log, saves and
 * prints benchmark results when enabled, and, unless quiet, waits for a key.
 */
using System;
using System.Linq;
using System.Text;
using System.Reflection;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;

namespace validator
{
    class Program
    {
        static void Main(string[] args)
        {
            NLogger.Log.Trace(string.Format("Запуск Модуля проверки. Версия {0}", Assembly.GetExecutingAssembly().GetName().Version));
            NLogger.Log.Trace(string.Format("Параметры запуска: {0}", string.Join(" ", args)));
            bool quiet = false, flagE = false, flagBm = false, flagBenchmark = false;
            try
            {
                try
                {
                    // Flags are recognised at any position and every other argument is skipped
                    // here; the selected action receives the whole array later and parses its own
                    // arguments.
                    for (int i = 0; i < args.Length; i++)
                    {
                        switch (args[i])
                        {
                            case "-s":
                                quiet = true;
                                continue;
                            case "-e":
                                flagE = true;
                                continue;
                            case "-bm":
                                flagBm = true;
                                continue;
                            case "-benchmark":
                                flagBenchmark = true;
                                continue;
                            default:
                                continue;
                        }
                    }

                    // Either -bm or -benchmark turns measurement on, but only -bm is passed on to
                    // GetResult later.
                    Benchmark.IsRun = flagBm || flagBenchmark;

                    // With no arguments at all the program falls back to the "help" mode, so
                    // running it bare shows the usage text.
                    if (args.Length == 0)
                        args = new string[] { "help" };
                    // Code page 1251 is used only with -e; otherwise output is UTF-8. A failure
                    // here is swallowed by the empty catch and startup continues.
                    if (flagE)
                        Console.OutputEncoding = Encoding.GetEncoding(1251);
                    else
                        Console.OutputEncoding = Encoding.UTF8;
                }
                catch
                {
                }

                long timing = Benchmark.Start("", "Main");

                if (!quiet)
                    Console.WriteLine(string.Format("Модуль проверки (версия {0}) запущен в {1}", Utils.GetVersion(), System.DateTime.Now.ToString()));

                if (args.Length == 0)
                    throw new Exception("Не указан режим запуска модуля проверки");

                Controller c = new Controller();
                // GetAction returns null for an unrecognised mode name, which is turned into an
                // exception reported by the catch below.
                BaseAction action = c.GetAction(args[0]);
                if (action == null)
                    throw new Exception("Неизвестный режим запуска модуля проверки: " + args[0]);
                NLogger.Log.Trace(String.Format("Запуск в режиме {0}", action.GetType()));
                action.Execute(args);
                
                // Reached only when the action finishes without throwing, so a failed run leaves
                // the "Main" timing unstopped.
                Benchmark.Stop(timing, "Main");
            }
            catch (Exception e)
            {
                // The full exception goes to the log, while the console gets only the message and,
                // if present, one level of inner message.
                NLogger.Log.Error(e);
                Console.Error.WriteLine(e.Message);
                if (e.InnerException != null)
                    Console.Error.WriteLine(e.InnerException.Message);
            }
            finally
            {
                NLogger.Flush();

                // The result text is captured before saving so it can still be printed after the
                // finish prompt even if Save fails.
                string outBm = Benchmark.IsRun ? Benchmark.GetResult(flagBm, false) : "";
                if (Benchmark.IsRun)
                {
                    try
                    {
                        // A save failure is reported on stderr but not rethrown, so the quiet-mode
                        // prompt and the final trace still run.
                        Benchmark.Save("");
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("Ошибка при сохранении результата замера времени выполнения в файл. " + ex.Message);
                    }
                }

                if (!quiet)
                {
                    Console.WriteLine(string.Format("Модуль проверки закончил работу в {0}", System.DateTime.Now.ToString()));
                    Console.WriteLine("Для выхода нажмите клавишу ENTER");
                    if (Benchmark.IsRun)
                        Console.WriteLine(outBm);
                    // Waits for input in non-quiet mode; with -s the program exits without
                    // pausing, which suits scripted runs.
                    Console.Read();
                }
            }
            NLogger.Log.Trace("Выход из программы");
        }
    }
}
