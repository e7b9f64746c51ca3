/*
 * Adapts a named log4net ILog to the core ILogger interface. RegisterAsCoreLogger gives
 * ZENMEZOLoggingSetup a factory, so core code gets one of these for each logger name it asks for.
 */
using TaldaNo.Connector.Core;
using log4net;

namespace ZENMEZO.Core.Helpers.Log4net
{
    public class Log4NetLogger : ILogger
    {
        ILog m_logger;
        public Log4NetLogger(string name)
        {
            m_logger = LogManager.GetLogger(name);
        }
        public void DebugFormat(string log, params object[] args)
        {
            m_logger.DebugFormat(log, args);
        }

        public void ErrorFormat(string log, params object[] args)
        {
            m_logger.ErrorFormat(log, args);
        }

        public static void RegisterAsCoreLogger()
        {
            ZENMEZOLoggingSetup.SetCoreLoggerRetrieval(name => new Log4NetLogger(name));
        }

        public void UberVerboseFormat(string log, params object[] args)
        {
            // Writes to the "UberVerbose."-prefixed logger, and only when debug is enabled and
            // ZENMEZOLoggingSetup.UberVerbose() is true.
            m_logger.UberVerboseDebugFormat(log, args);
        }

        public void WarnFormat(string log, params object[] args)
        {
            m_logger.WarnFormat(log, args);
        }
    }
}
