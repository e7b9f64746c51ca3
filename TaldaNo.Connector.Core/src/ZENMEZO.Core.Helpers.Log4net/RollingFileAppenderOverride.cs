/*
 * Rolling file appender that adds the elapsed-milliseconds and transaction-id properties to each
 * event before the base class writes it.
 */
using log4net.Appender;
using log4net.Core;

namespace ZENMEZO.Core.Helpers.Log4net
{
    public class RollingFileAppenderOverride : RollingFileAppender
    {
        public RollingFileAppenderOverride()
        {
        }

        protected override void Append(LoggingEvent loggingEvent)
        {
            CommonAppenderHelper.RenderCommonProperties(loggingEvent);
            base.Append(loggingEvent);
        }
    }
}
