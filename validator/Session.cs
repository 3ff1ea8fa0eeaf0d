namespace validator
{
    /// <summary>
    /// Сессия с сервером BaseX по параметрам из файла конфигурации
    /// </summary>
    public class Session : BaseXClient.Session
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="cfg">Параметры BaseX</param>
        public Session(ConfigBaseX cfg) : base(cfg.Host, cfg.Port, cfg.Login, cfg.Password)
        {
        }
    }
}
