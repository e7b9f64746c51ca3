using System;
using System.Globalization;
using System.IO;

using log4net;
using log4net.Appender;
using log4net.Core;

namespace ZENMEZO.Core.Helpers.Log4net
{
    /// <summary>
    /// Base class for creating an appender property
    /// to assist with making appending easier
    /// </summary>
    public abstract class CustomAppenderBase : AppenderSkeleton, IDisposable
    {
        /// <summary>
        /// Gets or sets a flag whether the appender has been disposed of
        /// </summary>
        private bool m_disposed;

        /// <summary>
        /// Gets or sets a flag whether the layout header has been output
        /// </summary>
        private bool m_headerWritten;

        /// <summary>
        /// Additional properties to insert during appending
        /// </summary>
        /// <param name="loggingEvent"></param>
        protected abstract void InsertCustomProperties(LoggingEvent loggingEvent);

        /// <summary>
        /// Called when data is appended to the appender
        /// </summary>
        /// <param name="level">level to log</param>
        /// <param name="message">formatted message to log</param>
        protected abstract void Output(Level level, string message);

        /// <summary>
        /// Whether we should append this message
        /// </summary>
        /// <param name="loggingEvent">The logging event</param>
        /// <returns>True if we should append and false otherwise</returns>
        protected abstract bool ShouldAppend(LoggingEvent loggingEvent);

        protected CustomAppenderBase()
        {
        }

        /// <summary>
        /// Called when data is appended to the appender
        /// </summary>
        /// <param name="loggingEvent">The logging event</param>
        protected override void Append(LoggingEvent loggingEvent)
        {
            if (!m_disposed && ShouldAppend(loggingEvent))
            {
                CommonAppenderHelper.RenderCommonProperties(loggingEvent);
                InsertCustomProperties(loggingEvent);

                using (var writer = new StringWriter(CultureInfo.InvariantCulture))
                {
                    if (Layout.Header != null && !m_headerWritten)
                    {
                        writer.Write(Layout.Header);
                        m_headerWritten = true;
                    }
                    RenderLoggingEvent(writer, loggingEvent);
                    Output(loggingEvent.Level, writer.ToString());
                }
            }
        }

        /// <summary>
        /// Release resources used by the derived classes
        /// </summary>
        /// <param name="disposing">Whether we are being disposed or pending resource clean up</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                m_disposed = true;
            }
        }

        /// <summary>
        /// Release resources for this entity
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        ~CustomAppenderBase()
        {
            Dispose(false);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Flush the data that was being logged
        /// </summary>
        /// <param name="timeout">the number of milliseconds to wait before timing out</param>
        /// <returns>Whether we were able to flush all data and false if a timeout occurred</returns>
        public virtual bool Flush(int timeout = 10000)
        {
            return true;
        }

        /// <summary>
        /// Flush all our appender
        /// </summary>
        public static void FlushAll()
        {
            FlushAll(5000);
        }

        /// <summary>
        /// On application pause make sure to flush any async buffers that have not yet been written
        /// to their appender
        /// </summary>
        /// <param name="timeoutMilliSeconds">The max number of milliseconds to wait for data to be flushed</param>
        public static void FlushAll(int timeoutMilliSeconds)
        {
            foreach (var appender in LogManager.GetRepository().GetAppenders())
            {
                var bufferingAppender = appender as BufferingAppenderSkeleton;
                if (bufferingAppender != null)
                {
                    bufferingAppender.Flush();
                }
                var customAppender = appender as CustomAppenderBase;
                if (customAppender != null)
                {
                    customAppender.Flush(timeoutMilliSeconds);
                }
            }
        }
    }
}
