namespace validator
{
    /// <summary>
    /// "-stopbasex" action: stops the BaseX server started by -startbasex.
    /// </summary>
    public class StopBaseX : StartBaseX
    {
        /// <summary>
        /// Команда сценария запуска BaseX
        /// </summary>
        protected override string Command
        {
            get { return "stop"; }
        }
    }
}
