using TaldaNo.Connector.Core;

using log4net;

namespace ZENMEZO.Core.Helpers.Log4net
{
    /// <summary>
    /// Extension methods to make logging special messages using log4net
    /// </summary>
    public static class LoggerExtensions
    {
        /// <summary>
        /// Disable NotYet usage
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="message"></param>
        public static void NotYetDebug(this ILog logger, string message)
        {
        }

        /// <summary>
        /// Disable NotYet usage
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public static void NotYetDebugFormat(this ILog logger, string format, params object[] args)
        {
        }

        /// <summary>
        /// Disable NotYet usage
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="message"></param>
        public static void NotYetError(this ILog logger, string message)
        {
        }

        /// <summary>
        /// Disable NotYet usage
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public static void NotYetErrorFormat(this ILog logger, string format, params object[] args)
        {
        }

        /// <summary>
        /// Disable NotYet usage
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="message"></param>
        public static void NotYetInfo(this ILog logger, string message)
        {
        }

        /// <summary>
        /// Disable NotYet usage
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public static void NotYetInfoFormat(this ILog logger, string format, params object[] args)
        {
        }

        /// <summary>
        /// Disable NotYet usage
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="message"></param>
        public static void NotYetWarn(this ILog logger, string message)
        {
        }

        /// <summary>
        /// Disable NotYet usage
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public static void NotYetWarnFormat(this ILog logger, string format, params object[] args)
        {
        }

        /// <summary>
        /// Log a secure debug message if we are enabled in debug level logging
        /// </summary>
        /// <param name="logger">The logger to use</param>
        /// <param name="message">The secure message to log</param>
        public static void SecureDebug(this ILog logger, string message)
        {
            if (logger.IsDebugEnabled)
            {
                LogManager.GetLogger("Secure." + logger.Logger.Name).Debug(message);
            }
        }

        /// <summary>
        /// Log a secure debug message
        /// </summary>
        /// <param name="logger">The logger to use</param>
        /// <param name="format">The secure format to log</param>
        /// <param name="args">The format args</param>
        public static void SecureDebugFormat(this ILog logger, string format, params object[] args)
        {
            if (logger.IsDebugEnabled)
            {
                LogManager.GetLogger("Secure." + logger.Logger.Name).DebugFormat(format, args);
            }
        }

        /// <summary>
        /// Log a secure error message if we are enabled in secure error logging
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="message"></param>
        public static void SecureError(this ILog logger, string message)
        {
            if (logger.IsErrorEnabled)
            {
                LogManager.GetLogger("Secure." + logger.Logger.Name).Error(message);
            }
        }

        /// <summary>
        /// Log a secure error message
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public static void SecureErrorFormat(this ILog logger, string format, params object[] args)
        {
            if (logger.IsErrorEnabled)
            {
                LogManager.GetLogger("Secure." + logger.Logger.Name).ErrorFormat(format, args);
            }
        }

        /// <summary>
        /// Log a secure informational message if we are enabled in info logging
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="message"></param>
        public static void SecureInfo(this ILog logger, string message)
        {
            if (logger.IsInfoEnabled)
            {
                LogManager.GetLogger("Secure." + logger.Logger.Name).Info(message);
            }
        }

        /// <summary>
        /// Log a secure informational message
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public static void SecureInfoFormat(this ILog logger, string format, params object[] args)
        {
            if (logger.IsInfoEnabled)
            {
                LogManager.GetLogger("Secure." + logger.Logger.Name).InfoFormat(format, args);
            }
        }

        /// <summary>
        /// Log a secure warning message if we are enabled in warning logging
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="message"></param>
        public static void SecureWarn(this ILog logger, string message)
        {
            if (logger.IsWarnEnabled)
            {
                LogManager.GetLogger("Secure." + logger.Logger.Name).Warn(message);
            }
        }

        /// <summary>
        /// Log a secure warning message
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public static void SecureWarnFormat(this ILog logger, string format, params object[] args)
        {
            if (logger.IsWarnEnabled)
            {
                LogManager.GetLogger("Secure." + logger.Logger.Name).WarnFormat(format, args);
            }
        }

        /// <summary>
        /// Log a uber verbose debug message
        /// </summary>
        /// <param name="logger">The logger to log to</param>
        /// <param name="format">The message format</param>
        /// <param name="args">The formatting arguments</param>
        public static void UberVerboseDebugFormat(this ILog logger, string format, params object[] args)
        {
            if (logger.IsDebugEnabled && ZENMEZOLoggingSetup.UberVerbose())
            {
                LogManager.GetLogger("UberVerbose." + logger.Logger.Name).DebugFormat(format, args);
            }
        }

        /// <summary>
        /// Log a verbose debug message if we are enabled in debug logging
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="message"></param>
        public static void VerboseDebug(this ILog logger, string message)
        {
            if (logger.IsDebugEnabled)
            {
                LogManager.GetLogger("Verbose." + logger.Logger.Name).Debug(message);
            }
        }

        /// <summary>
        /// Log a verbose debug message
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public static void VerboseDebugFormat(this ILog logger, string format, params object[] args)
        {
            if (logger.IsDebugEnabled)
            {
                LogManager.GetLogger("Verbose." + logger.Logger.Name).DebugFormat(format, args);
            }
        }

        /// <summary>
        /// Log a verbose error message if we are enabled in verbose error logging
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="message"></param>
        public static void VerboseError(this ILog logger, string message)
        {
            if (logger.IsErrorEnabled)
            {
                LogManager.GetLogger("Verbose." + logger.Logger.Name).Error(message);
            }
        }

        /// <summary>
        /// Log a verbose error message
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public static void VerboseErrorFormat(this ILog logger, string format, params object[] args)
        {
            if (logger.IsErrorEnabled)
            {
                LogManager.GetLogger("Verbose." + logger.Logger.Name).ErrorFormat(format, args);
            }
        }

        /// <summary>
        /// Log a verbose informational message if we are enabled in informational logging
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="message"></param>
        public static void VerboseInfo(this ILog logger, string message)
        {
            if (logger.IsInfoEnabled)
            {
                LogManager.GetLogger("Verbose." + logger.Logger.Name).Info(message);
            }
        }

        /// <summary>
        /// Log a verbose informational message
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public static void VerboseInfoFormat(this ILog logger, string format, params object[] args)
        {
            if (logger.IsInfoEnabled)
            {
                LogManager.GetLogger("Verbose." + logger.Logger.Name).InfoFormat(format, args);
            }
        }

        /// <summary>
        /// Log a verbose warning message if we are enabled in verbose warning logging
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="message"></param>
        public static void VerboseWarn(this ILog logger, string message)
        {
            if (logger.IsWarnEnabled)
            {
                LogManager.GetLogger("Verbose." + logger.Logger.Name).Warn(message);
            }
        }

        /// <summary>
        /// Log a verbose warning message
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public static void VerboseWarnFormat(this ILog logger, string format, params object[] args)
        {
            if (logger.IsWarnEnabled)
            {
                LogManager.GetLogger("Verbose." + logger.Logger.Name).WarnFormat(format, args);
            }
        }
    }
}
