using System;
using System.Collections.Generic;
using System.Threading;
using TaldaNo.Connector.Core;
using log4net.Core;

namespace ZENMEZO.Core.Helpers.Log4net
{
    /// <summary>
    /// A base class for async appenders that leverages <code>AsyncProducerConsumer</code>
    /// </summary>
    public abstract class CustomAppenderBaseAsync : CustomAppenderBase
    {
        protected AsyncProducerConsumer<Tuple<Level, string>> m_asyncQueue;

        /// <summary>
        /// Max Number we may have queued for logging in memory. Note at assume 512
        /// characters for a message so about 512 * 524288 == 250MB
        /// </summary>
        protected const int MAX_QUEUED_EVENTS_DEFAULT = 1024 * 512;

        /// <summary>
        /// Max bytes we want to have queued (256 MB)
        /// </summary>
        protected const long MAX_QUEUED_MESSAGE_MEMORY = MAX_QUEUED_EVENTS_DEFAULT * 512L;

        /// <summary>
        /// The default max message length
        /// </summary>
        protected const long MAX_MESSAGE_LENGTH_DEFAULT = 1024 * 64;

        /// <summary>
        /// If any message is larger than this string length it will be truncated and a
        /// message will be appended to the end that the message was truncated
        /// </summary>
        protected long m_maxMessageLength = MAX_MESSAGE_LENGTH_DEFAULT;
        
        /// <summary>
        /// Whether this appender is disposed and cannot process messages for logging
        /// </summary>
        private bool m_disposed;

        /// <summary>
        /// Override to handle output for a batch
        /// </summary>
        /// <param name="messages">The messages to output</param>
        protected abstract void AsyncOutput(IEnumerable<Tuple<Level, string>> messages);

        /// <summary>
        /// The max number of events we may have queued
        /// in memory and waiting for logging
        /// </summary>
        public int MaximumQueuedEvents
        {
            get { return m_asyncQueue.MaximumQueuedEvents; }
            set { m_asyncQueue.MaximumQueuedEvents = value; }
        }

        /// <summary>
        /// The max characters in a message that is allowed
        /// </summary>
        protected long MaxMessageStrLength
        {
            get { return Interlocked.Read(ref m_maxMessageLength); }
            set { Interlocked.Exchange(ref m_maxMessageLength, value); }
        }

        protected CustomAppenderBaseAsync()
        {
            m_asyncQueue = new AsyncProducerConsumer<Tuple<Level, string>>(GetType().FullName,
                AsyncOutput, 1, 100, ThreadPriority.Normal, true)
            {
                MinWaitForItems = TimeSpan.FromMilliseconds(100),
                MaximumBatchSize = 500,
                MaximumQueuedEvents = MAX_QUEUED_EVENTS_DEFAULT, //Make this big since we really want to log
                MaxMemoryUsage = MAX_QUEUED_MESSAGE_MEMORY,
                MemoryUsageDelegate = item => item.Item2.EstimatedMemoryUsage()
            };

            m_asyncQueue.OnCountExceeded += (item, currentCount) =>
                {
                    //Do nothing, just means we didn't have enough memory to log this entry
                };

            m_asyncQueue.OnMemoryExceeded += (item, currentMemory) =>
                {
                    //Do nothing, just means we didn't have enough memory to log this entry
                };

            m_asyncQueue.OnResuming += dropped =>
                {
                    //Do nothing, just means queues resumed again after we ran
                };
        }

        /// <summary>
        /// Cleanup
        /// </summary>
        private void Cleanup()
        {
            if (m_asyncQueue != null)
            {
                m_asyncQueue.Stop();
                m_asyncQueue = null;
            }
        }

        /// <summary>
        /// Release resources used by the derived classes
        /// </summary>
        /// <param name="disposing">Whether we are being disposed or pending resource clean up</param>
        protected override void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    Cleanup();
                }

                m_disposed = true;
            }
        }

        /// <summary>
        /// Flush the data that was being logged
        /// </summary>
        /// <param name="timeout">the number of milliseconds to wait before timing out</param>
        /// <returns>Whether we were able to flush all data and false if a timeout occurred</returns>
        public override bool Flush(int timeout = 10000)
        {
            return m_asyncQueue.Flush(timeout);
        }

        /// <summary>
        /// Disposes the underlying async queue
        /// </summary>
        protected override void OnClose()
        {
            if (!m_disposed)
            {
                Cleanup();
                m_disposed = true;
            }

            base.OnClose();
        }
        
        /// <summary>
        /// Trim the logging messages to our max length
        /// </summary>
        /// <param name="level">level to log</param>
        /// <param name="message">formatted message to log</param>
        protected override void Output(Level level, string message)
        {
            if (m_disposed || String.IsNullOrEmpty(message))
            {
                return;
            }

            if (MaxMessageStrLength > 0)
            {
                message = message.Truncate((int) MaxMessageStrLength);
            }

            m_asyncQueue.Produce(new Tuple<Level, string>(level, message));
        }
    }
}
