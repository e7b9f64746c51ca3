using log4net;

namespace TaldaNo.Connector.Core
{
    /// <summary>
    /// Logging for code without a logger of its own
    /// </summary>
    public static class Log
    {
        private static readonly ILog s_logger = LogManager.GetLogger("Log");

        /// <summary>
        /// Log a formatted informational message
        /// </summary>
        public static void Information(string format, params object[] args)
        {
            s_logger.InfoFormat(format, args);
        }
    }
}
