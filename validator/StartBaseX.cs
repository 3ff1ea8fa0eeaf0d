namespace validator
{
    /// <summary>
    /// "-startbasex" action: starts the BaseX server for later runs with -nobasex.
    /// </summary>
    public class StartBaseX : BaseAction
    {
        /// <summary>
        /// Команда сценария запуска BaseX
        /// </summary>
        protected virtual string Command
        {
            get { return "start"; }
        }

        /// <summary>
        /// Выполняет действие
        /// </summary>
        protected override void OnExecute()
        {
            // Nothing is validated, so no protocol is saved.
            _val.NeedSaveProtocol = false;
            CheckJavaVersion(_val.Config.BaseX.JavaPath);
            Run($@"{_appPath}\basex\basexserver.bat", $@"{Command} ""{_val.Config.BaseX.JavaPath}"" ""{_val.Config.BaseX.JavaOptions}""");
        }
    }
}
