/*
 * Runs one command-line action of the validator. A subclass is created and Execute is called with
 * the raw arguments; the base class writes switches into a Validator, initialises it, starts BaseX
 * and opens a session for file or directory checks, and then calls the subclass's OnExecute.
 * Arguments after those the subclass consumes in Parse are matched against a fixed switch table
 * and set on Validator properties by reflection. The finally block closes the session, stops the
 * server, prints any end message and saves the collected protocols unless an error cleared the
 * save flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using NLog;

namespace validator{
    /// <summary>
    /// Базовый класс, порождающий классы действий 
    /// при запуске приложения с параметрами.
    /// </summary>
    public abstract class BaseAction
    {
        /// <summary>
        /// Словарь: ключ - параметр запуска; значение - имя свойства в _val
        /// </summary>
        private Dictionary<string, string> _listProps;
        /// <summary>
        /// Используется для управления настройками
        /// </summary>
        protected Validator _val;
        /// <summary>
        /// Список хранимых протоколов ошибок контроля
        /// </summary>
        protected List<ValidateProtocol> _protocols = new List<ValidateProtocol>();
        /// <summary>
        /// Путь к папке приложения
        /// </summary>
        protected string _appPath = "";

        /// <summary>
        /// The executable's folder is used later to locate the basex server script. The Validator
        /// created here is the one settings object that every switch and every later step writes
        /// to.
        /// </summary>
        public BaseAction()
        {
            try
            {
                _appPath = new FileInfo(Application.ExecutablePath).DirectoryName;
                _val = new Validator();
                FillListProperties();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Заполнение словаря свойств
        /// </summary>
        private void FillListProperties()
        {
            // Keys must equal the text before the first ':' or '=' exactly, including case,
            // because the lookup is a plain dictionary match. Values are Validator property names
            // set by reflection, so renaming a property without updating this table makes that
            // switch fail at run time.
            _listProps = new Dictionary<string, string>();
            // каждой комбинации параметров сопоставляет свойство класса для утановки
            _listProps.Add("-e", "SetDefaultEncoding");
            _listProps.Add("-oe", "OnlyErrors");
            _listProps.Add("-s", "SilentMode");
            _listProps.Add("-fp", "FullPath");
            _listProps.Add("-all", "AllDirectories");
            _listProps.Add("-out", "OutputUPPFileName");
            _listProps.Add("-cp", "CurrentPath");
            _listProps.Add("-nobasex", "NoBaseX");
            _listProps.Add("-bm", "BenchmarkBrief");
            _listProps.Add("-benchmark", "BenchmarkFull");
            _listProps.Add("-up", "CustomProtocolPath");
            _listProps.Add("-sp", "SingleProtocol");
            _listProps.Add("-ua", "CustomAssemblyPath");
        }
        /// <summary>
        /// Разбор параметров запуска
        /// </summary>
        /// <param name="parameters"></param>
        private void UnpackParameters(string[] parameters)
        {
            // Parse returns the index of the first argument to read as a switch. Its default of 1
            // skips parameters[0].
            int i = Parse(parameters);
            for (; i < parameters.Length; i++)
            {
                string[] par;
                string propname = null;
                // Splitting into at most two parts keeps later separators in the value:
                // '-out:C:\r.xml' gives key '-out' and value 'C:\r.xml'.
                par = parameters[i].Split(new char[] { ':', '=' }, 2);
                if (_listProps.ContainsKey(par[0]))
                    propname = _listProps[par[0]];
                else
                {
                    // An unknown switch aborts the whole run. Clearing the save flag first stops
                    // Execute's finally block from writing protocols.
                    _val.NeedSaveProtocol = false;
                    throw new Exception(String.Format("Неизвестный параметр запуска {0}", par[0]));
                }
                object value = null;
                // A switch with no value counts as a flag and receives boolean true. A value after
                // ':' or '=' is passed as a string, so the target property must accept that type
                // or the reflective call throws and Execute reports the error.
                if (par.Length >= 2)
                    value = par[1];
                else
                    value = true;
                _val.GetType().InvokeMember(propname, System.Reflection.BindingFlags.SetProperty, null, _val, new object[] { value });
            }
        }
        /// <summary>
        /// Разбор входных параметров в классах наследниках
        /// </summary>
        /// <param name="parameters"></param>
        protected virtual int Parse(string[] parameters) { return 1; }
        /// <summary>
        /// Запуск процесса
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="args"></param>
        protected void Run(string cmd, string args)
        {
            Process p = null;
            try
            {
                p = new Process();
                p.StartInfo.FileName = cmd;
                p.StartInfo.Arguments = args;
                // Only the StartBaseX action is started through the shell with a hidden window.
                // The check compares the full type name, so renaming or moving that class changes
                // which branch runs.
                if (this.GetType().ToString() == "validator.StartBaseX")
                {
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    p.StartInfo.UseShellExecute = true;
                }
                else
                {
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.UseShellExecute = false;
                }
                p.Start();
                // Waiting makes Run synchronous, so the server script has returned before Execute
                // opens the BaseX session or finishes.
                p.WaitForExit();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (p != null)
                {
                    p.Close();
                    p = null;
                }
            }
        }

        /// <summary>
        /// Only standard error is redirected, because the version check parses that stream. It is
        /// read to the end before WaitForExit so the child cannot block on a full pipe.
        /// </summary>
        private void RunWithOutput(string cmd, string args, out string output)
        {
            Process p = null;
            try
            {
                p = new Process();
                p.StartInfo.FileName = cmd;
                p.StartInfo.Arguments = args;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardError = true;
                p.Start();
                output = p.StandardError.ReadToEnd();
                p.WaitForExit();
                return;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (p != null)
                {
                    p.Close();
                    p = null;
                }
            }
        }
        /// <summary>
        /// Returns true when the version is at least 1.8 and throws otherwise, so callers use it as
        /// a guard. The two messages separate a java that cannot be started from output with no
        /// matching version line or an older version.
        /// </summary>
        protected bool CheckJavaVersion(string javapath)
        {
            Version requiredVersion = System.Version.Parse("1.8");
            string outputString = String.Empty;
            // Oracle Java prints "java version", OpenJDK prints "openjdk version". For "1.8.0_201"
            // the groups are 1 and 8, giving 1.8, which equals the minimum. For "17.0.21" they give
            // 17.0, which passes.
            string pattern = @"(?:java|openjdk) version ""(\d+)\.(\d+)\.";
            bool res = true;
            try
            {
                RunWithOutput(javapath, "-version", out outputString);
            }
            catch
            {
                res = false;
                throw new Exception(String.Format("Ошибка! Невозможно запустить Java Runtime Environment (java.exe)!{0}Проверьте, что параметр ПутьКJava из конфигурационного файла указывает на существующий файл java.exe.",
                        Environment.NewLine));
            }
            try
            {
                Regex r = new Regex(pattern, RegexOptions.IgnoreCase);
                MatchCollection versionMatches = r.Matches(outputString);
                // Only the first match is used. If there is none, indexing throws into the catch
                // below and gives the same message as a version that is too old; Version(1,7)
                // compares below 1.8, so Java 7 is rejected.
                Version testVersion = new Version(Convert.ToInt32(versionMatches[0].Groups[1].Value), Convert.ToInt32(versionMatches[0].Groups[2].Value));
                if (testVersion < requiredVersion)
                {
                    throw new Exception();
                }
            }
            catch
            {
                res = false;
                throw new Exception(String.Format("Ошибка! Не найдена или не установлена Java Runtime Environment.{0}Модуль проверки требует установленной Java Runtime Environment версии {1} или выше!",
                        Environment.NewLine, requiredVersion.ToString()));
            }
            return res;
        }
        protected virtual void OnExecute() { }
        /// <summary>
        /// Запуск BaseX, выполнение действия, остановка BaseX, сохранение протокола.
        /// </summary>
        public void Execute(string[] parameters)
        {
            // Nothing is started before the action type is known, so a failure in parsing or
            // Init leaves the server alone.
            bool needBaseX = false;
            try
            {
                UnpackParameters(parameters);
                // Switches are applied before Init, so Init sees every switch value. The Compile
                // action skips CreateContext.
                _val.Init();
                if (this.GetType().ToString() != "validator.Compile")
                    _val.CreateContext();

                string type = this.GetType().ToString();
                var checkers = new List<string>() { "validator.FileValidate", "validator.DirectoryValidate" };
                // Only file and directory validation need BaseX, and both are recognised by full
                // type name.
                needBaseX = checkers.Contains(type);

                if (needBaseX)
                {
                    // With -nobasex the Java check and server start are skipped, but a session is
                    // still created below.
                    if (!_val.NoBaseX)
                    {
                        NLogger.Log.Trace("Проверка и запуск BaseX");
                        long id = Benchmark.Start("", "CheckAndStartBaseXServer");
                        CheckJavaVersion(_val.Config.BaseX.JavaPath);
                        // The configured Java path and options are passed in quotes, so values
                        // with spaces reach the script as single arguments.
                        Run($@"{_appPath}\basex\basexserver.bat", $@"start ""{_val.Config.BaseX.JavaPath}"" ""{_val.Config.BaseX.JavaOptions}""");
                        Benchmark.Stop(id, "CheckAndStartBaseXServer");
                    }
                    _val.BaseXSession = new Session(_val.Config.BaseX);
                    _val.EvaluationContext.BaseXSession = _val.BaseXSession;
                }

                if (_val.SetDefaultEncoding)
                    Console.OutputEncoding = Encoding.GetEncoding(1251);
                else
                    Console.OutputEncoding = System.Text.Encoding.UTF8;

                OnExecute();
            }
            catch (System.Net.Sockets.SocketException uex)
            {
                _val.NeedSaveProtocol = false;
                Console.Error.WriteLine("Не установлено соединение с сервером BaseX. " + uex.Message);
                NLogger.Log.Error(uex, "Не установлено соединение с сервером BaseX. ");
            }
            catch (ValidatorException ex)
            {
                // Validation errors are the only failure here that leaves NeedSaveProtocol as it
                // was, so protocols are still saved. The message goes to standard output, not
                // standard error.
                Console.WriteLine(ex.Message);
                NLogger.Log.Info(ex, "Ошибки валидации: ");
            }
            catch (Exception ex)
            {
                _val.NeedSaveProtocol = false;
                Console.Error.WriteLine(ex.Message);
                NLogger.Log.Error(ex);
            }
            finally
            {
                if (_val != null)
                {
                    // Once needBaseX is true, the stop script runs even when the Java check or the
                    // start itself threw.
                    if (needBaseX)
                    {
                        if (_val.BaseXSession != null)
                            _val.BaseXSession.Close();
                        if (!_val.NoBaseX)
                        {
                            NLogger.Log.Trace("Остановка BaseX");
                            Run($@"{_appPath}\basex\basexserver.bat", $@"stop ""{_val.Config.BaseX.JavaPath}"" ""{_val.Config.BaseX.JavaOptions}""");
                        }
                    }
                    // A non-empty end message is reported as an error after the server is stopped,
                    // whatever the outcome of the action.
                    if (_val.EndMessage != "")
                    {
                        Console.Error.WriteLine(_val.EndMessage);
                        NLogger.Log.Error(_val.EndMessage);
                    }

                    if (_val.NeedSaveProtocol)
                    {
                        // Every protocol collected by the action is written with the same folder
                        // and output name. When the action added none, nothing is written.
                        _protocols.ForEach(p => p.SaveToFile(_val.ProtocolPath, _val.OutputUPPFileName));
                    }
                }
            }
        }
    }
}
