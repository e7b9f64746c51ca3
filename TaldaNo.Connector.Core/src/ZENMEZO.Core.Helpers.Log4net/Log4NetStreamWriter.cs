using System;
using System.IO;
using System.Text;

using log4net;

namespace ZENMEZO.Core.Helpers.Log4net
{
    /// <summary>
    /// Intercept writes being directed to the console since many tools write directly to the console
    /// we want to capture these in logs which this does.
    /// </summary>
    public class Log4NetStreamWriter : StreamWriter
    {
        public Log4NetStreamWriter(ILog logger)
            : base(new Log4NetStream(logger), Encoding.Unicode, 1024)
        {
            AutoFlush = true;
        }

        /// <summary>
        /// Stream that will write to log4net using the provided logger
        /// </summary>
        class Log4NetStream : Stream
        {
            /// <summary>
            /// The logger to write to
            /// </summary>
            ILog m_logger;

            /// <summary>
            /// We cannot read from this stream, will throw exception if called
            /// </summary>
            public override bool CanRead
            {
                get { return false; }
            }

            /// <summary>
            /// We cannot seek for this stream, will throw exception if called
            /// </summary>
            public override bool CanSeek
            {
                get { return false; }
            }

            /// <summary>
            /// We can write to this stream
            /// </summary>
            public override bool CanWrite
            {
                get { return true; }
            }

            /// <summary>
            /// Get the length of data in this stream (throws exception)
            /// </summary>
            public override long Length
            {
                get { throw new InvalidOperationException(); }
            }

            /// <summary>
            /// Get the position where we are in the stream (throws exception)
            /// </summary>
            public override long Position
            {
                get { throw new InvalidOperationException(); }
                set { throw new InvalidOperationException(); }
            }

            /// <summary>
            /// Create a new stream
            /// </summary>
            /// <param name="logger">The logger to write to</param>
            public Log4NetStream(ILog logger)
            {
                m_logger = logger;
            }

            /// <summary>
            /// Flush is a noop since nothing needed
            /// </summary>
            public override void Flush()
            {
            }

            /// <summary>
            /// Read from the stream (throws exception)
            /// </summary>
            /// <param name="buffer"></param>
            /// <param name="offset"></param>
            /// <param name="count"></param>
            /// <returns></returns>
            public override int Read(byte[] buffer, int offset, int count)
            {
                throw new InvalidOperationException();
            }

            /// <summary>
            /// Seek in the stream (throws exception)
            /// </summary>
            /// <param name="offset"></param>
            /// <param name="origin"></param>
            /// <returns></returns>
            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new InvalidOperationException();
            }

            /// <summary>
            /// Set the stream length (throws exception)
            /// </summary>
            /// <param name="value"></param>
            public override void SetLength(long value)
            {
                throw new InvalidOperationException();
            }

            /// <summary>
            /// Write to the stream and log it
            /// </summary>
            /// <param name="buffer"></param>
            /// <param name="offset"></param>
            /// <param name="count"></param>
            public override void Write(byte[] buffer, int offset, int count)
            {
                m_logger.Debug(Encoding.Unicode.GetString(buffer, offset, count));
            }
        }
    }
}
