/*
 * Defines an application-level exception type and static helpers for error reporting. The helpers
 * build Win32Exception objects that combine a caller message with the system text for an error
 * code, join the messages of an inner-exception chain into one line, and rethrow thread
 * interruption or abort exceptions.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
using System.ComponentModel;
using TaldaNo.Connector.Core;
using System.Threading;

namespace PriveVik
{
    [Serializable]
    public class TrinidadException : ApplicationException
    {
        public TrinidadException()
        {
        }
        public TrinidadException(string message)
            : base(message)
        {
        }
        public TrinidadException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected TrinidadException(SerializationInfo info,
                                  StreamingContext context)
            : base(info, context)
        {
        }

        public static System.ComponentModel.Win32Exception CreateWin32Exception(string message)
        {
            // Call this right after the failing P/Invoke call, because later interop calls can
            // overwrite the last error code.
            int error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            return CreateWin32Exception(message, error);
        }
        public static System.ComponentModel.Win32Exception CreateWin32Exception(string message, int error)
        {
            // This exception is built only to get the system message text for the error code,
            // which then goes after the caller's message as "message: text".
            var e = new Win32Exception(error);
            return new Win32Exception(error, TaldaNo.Connector.Core.SafeFormat.Format("{0}: {1}", message, e.Message));
        }

        public static string ExtendedMessage(System.Exception ex)
        {
            string msg = ex.Message;
            // The loop walks the chain from outermost to innermost, joining messages with ": ", so
            // A wrapping B wrapping C gives "A: B: C".
            while (ex.InnerException != null)
            {
                ex = ex.InnerException;
                msg += ": " + ex.Message;
            }

            return msg;
        }

        public static string ExtendedMessageWithStackTrace(string msg, System.Exception ex)
        {
            // Only the outer exception's stack trace is included.
            return string.Format("{0}: {1}\n{2}", msg, ExtendedMessage(ex), ex.StackTrace);
        }

        public static void RethrowTerminationException(Exception e)
        {
            // Other exception types return without effect, so callers can go on handling them.
            if (e is ThreadInterruptedException || e is ThreadAbortException)
            {
                throw e;
            }
        }
    }
}
