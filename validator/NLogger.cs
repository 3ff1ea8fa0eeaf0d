using NLog;

namespace validator
{
    /// <summary>
    /// Журнал модуля проверки (NLog)
    /// </summary>
    public class NLogger
    {
        private static Logger _log = LogManager.GetLogger("validator");

        private NLogger()
        {
        }

        /// <summary>
        /// Журнал
        /// </summary>
        public static Logger Log
        {
            get { return _log; }
        }

        /// <summary>
        /// Записывает накопленные записи журнала
        /// </summary>
        public static void Flush()
        {
            LogManager.Flush();
        }
    }
}
