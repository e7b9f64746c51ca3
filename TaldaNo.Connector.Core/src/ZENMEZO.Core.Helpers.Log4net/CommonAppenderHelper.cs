/*
 * Keeps a timer, a transaction id and an init flag in ThreadContext, and copies the first two onto
 * log4net events as properties. RenderCommonProperties, which the appenders call, creates the
 * entries on first use with a fresh id.
 */
using System;
using System.Diagnostics;

using TaldaNo.Connector.Core;
using log4net.Core;

namespace ZENMEZO.Core.Helpers.Log4net
{
    public static class CommonAppenderHelper
    {
        private const string TIMER_KEY = "Log4Net:ThreadTimer";
        private const string TXID_KEY = "Log4Net:TxId";
        private const string TLSINITED = "Log4Net:tlsinited";
        private const string DELTA_TIME_LOG_PROP = "zalmevik:ThreadMs";
        private const string TXID_LOG_PROP = "zalmevik:TxId";

        public static Stopwatch GetStopwatch()
        {
            return ThreadContext.Value(TIMER_KEY, () => Stopwatch.StartNew());
        }

        public static string GetTxId()
        {
            return ThreadContext.Value(TXID_KEY, () => "-");
        }

        public static void InitThreadInfo()
        {
            // The "N" format gives 32 hex digits with no hyphens.
            InitThreadInfo(Guid.NewGuid().ToString("N"));
        }

        public static void InitThreadInfo(string txId)
        {
            // The flag makes this one-shot: once set, later calls keep the existing timer and id,
            // and SetTxId is the way to replace the id.
            if (!ThreadContext.Value(TLSINITED, () => false))
            {
                ThreadContext.Set(TIMER_KEY, Stopwatch.StartNew());
                ThreadContext.Set(TXID_KEY, txId);
                ThreadContext.Set(TLSINITED, true);
            }
        }

        public static void RenderCommonProperties(LoggingEvent loggingEvent)
        {
            if (!ThreadContext.Value(TLSINITED, () => false))
            {
                InitThreadInfo();
            }
            var watch = ThreadContext.Value<Stopwatch>(TIMER_KEY, () => null);
            // With no stored timer the property is "-"; a timer started 250 ms before the event
            // gives "250".
            loggingEvent.Properties[DELTA_TIME_LOG_PROP] = watch == null ? "-" : watch.ElapsedMilliseconds.ToString();

            loggingEvent.Properties[TXID_LOG_PROP] = ThreadContext.Value(TXID_KEY, () => "-");
        }

        public static void SetTxId(string txId)
        {
            // Leaves the timer and the init flag as they are.
            ThreadContext.Set(TXID_KEY, txId);
        }
    }
}
