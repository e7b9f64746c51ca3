using System;

using log4net;

namespace ZENMEZO.Core.Helpers.Log4net
{
    /// <summary>
    /// Used for logging messages with a session id to log4net.
    /// 
    /// Most common usage is setting SessionId to a uuid to be able to see all logs
    /// associated with that uuid.
    /// </summary>
    public class SessionLogger
    {
        /// <summary>
        /// The format we append a session id before each log message
        /// (attempts to keep {0} as the first parameter for the session id)
        /// </summary>
        private const string FORMAT = "({0}) {1}";

        /// <summary>
        /// The logger this is wrapping
        /// </summary>
        private readonly ILog m_logger;

        /// <summary>
        /// Gets or sets the session id to log with all messages
        /// </summary>
        private string m_sessionId;

        /// <summary>
        /// Gets or sets the session id to log with all messages
        /// </summary>
        public string SessionId
        {
            get { return m_sessionId; }
            set { m_sessionId = value; }
        }

        /// <summary>
        /// Create a new Logger pointing at the a particular format
        /// </summary>
        /// <param name="logger">The logger we are wrapping</param>
        /// <param name="sessionId">The session id we will log all messages with</param>
        public SessionLogger(ILog logger, string sessionId)
        {
            m_logger = logger;
            m_sessionId = sessionId;
        }

        /// <summary>
        /// Log a simple debug message
        /// </summary>
        /// <param name="message"></param>
        public void Debug(object message)
        {
            // NOTE: we have to use string.Format here instead
            // of letting log4net handle the formatting
            // since the message may already have {0} or {1} in it
            string data = string.Format(FORMAT, m_sessionId, message);
            m_logger.Debug(data);
        }

        /// <summary>
        /// Log a simple debug message
        /// </summary>
        /// <param name="message"></param>
        public void Debug(string message)
        {
            DebugFormat("{0}", message);
        }

        /// <summary>
        /// Log a format based debug message
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void DebugFormat(string format, params object[] args)
        {
            m_logger.DebugFormat(FORMAT, m_sessionId, new ArgsFormat(format, args));
        }

        /// <summary>
        /// Log a simple error message
        /// </summary>
        /// <param name="message"></param>
        public void Error(string message)
        {
            ErrorFormat("{0}", message);
        }

        /// <summary>
        /// Log a simple error message along with the exception
        /// </summary>
        /// <param name="message"></param>
        /// <param name="exception"></param>
        public void Error(object message, Exception exception)
        {
            // NOTE: we have to use string.Format here instead
            // of letting log4net handle the formatting
            // since the message may already have {0} or {1} in it
            string data = string.Format(FORMAT, m_sessionId, message);
            m_logger.Error(data, exception);
        }

        /// <summary>
        /// Log a format based error message
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void ErrorFormat(string format, params object[] args)
        {
            m_logger.ErrorFormat(FORMAT, m_sessionId, new ArgsFormat(format, args));
        }

        /// <summary>
        /// Get a session logger
        /// </summary>
        /// <param name="logName"></param>
        /// <param name="sessionId"></param>
        /// <returns></returns>
        public static SessionLogger GetSessionLogger(string logName, string sessionId)
        {
            return new SessionLogger(LogManager.GetLogger(logName), sessionId);
        }

        /// <summary>
        /// Log a simple informational message
        /// </summary>
        /// <param name="message"></param>
        public void Info(string message)
        {
            InfoFormat("{0}", message);
        }

        /// <summary>
        /// Log a format based informational  message
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void InfoFormat(string format, params object[] args)
        {
            m_logger.InfoFormat(FORMAT, m_sessionId, new ArgsFormat(format, args));
        }

        /// <summary>
        /// Log a simple verbose debug message
        /// </summary>
        /// <param name="message"></param>
        public void VerboseDebug(string message)
        {
            VerboseDebugFormat("{0}", message);
        }

        /// <summary>
        /// Log a format based debug message
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void VerboseDebugFormat(string format, params object[] args)
        {
            m_logger.VerboseDebugFormat(FORMAT, m_sessionId, new ArgsFormat(format, args));
        }

        /// <summary>
        /// Log a format based verbose error message
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void VerboseErrorFormat(string format, params object[] args)
        {
            m_logger.VerboseErrorFormat(FORMAT, m_sessionId, new ArgsFormat(format, args));
        }

        /// <summary>
        /// Log a format based verbose informational  message
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void VerboseInfoFormat(string format, params object[] args)
        {
            m_logger.VerboseInfoFormat(FORMAT, m_sessionId, new ArgsFormat(format, args));
        }

        /// <summary>
        /// Log a format based verbose warning message
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void VerboseWarnFormat(string format, params object[] args)
        {
            m_logger.VerboseWarnFormat(FORMAT, m_sessionId, new ArgsFormat(format, args));
        }

        /// <summary>
        /// Log a simple warning message
        /// </summary>
        /// <param name="message"></param>
        public void Warn(string message)
        {
            WarnFormat("{0}", message);
        }

        /// <summary>
        /// Log a simple warning message and its exception
        /// </summary>
        /// <param name="message"></param>
        /// <param name="exception"></param>
        public void Warn(object message, Exception exception)
        {
            string data = string.Format(FORMAT, m_sessionId, message);
            m_logger.Warn(data, exception);
        }

        /// <summary>
        /// Log a format based warning message
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void WarnFormat(string format, params object[] args)
        {
            m_logger.WarnFormat(FORMAT, m_sessionId, new ArgsFormat(format, args));
        }

        /// <summary>
        /// Make the format type for .NET style formatting
        /// </summary>
        class ArgsFormat
        {
            /// <summary>
            /// The base format for logging
            /// </summary>
            readonly string m_format;

            /// <summary>
            /// The strings args to apply to the format
            /// </summary>
            readonly object[] m_args;

            /// <summary>
            /// Create the arg formatter
            /// </summary>
            /// <param name="format"></param>
            /// <param name="args"></param>
            public ArgsFormat(string format, object[] args)
            {
                m_format = format;
                m_args = args;
            }

            public override string ToString()
            {
                return string.Format(m_format, m_args);
            }
        }
    }
}
