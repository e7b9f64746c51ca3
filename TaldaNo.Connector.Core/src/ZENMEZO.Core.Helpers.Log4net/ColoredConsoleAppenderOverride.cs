/*
 * Console appender that stamps each event with the elapsed-milliseconds and transaction-id
 * properties before the stock colored output is written.
 */
using log4net.Appender;
using log4net.Core;

namespace ZENMEZO.Core.Helpers.Log4net
{
    public class ColoredConsoleAppenderOverride : ColoredConsoleAppender
    {
        public ColoredConsoleAppenderOverride()
        {
        }

        protected override void Append(LoggingEvent loggingEvent)
        {
            // Must run before base.Append, which renders the layout, or the layout would find
            // these properties missing.
            CommonAppenderHelper.RenderCommonProperties(loggingEvent);
            base.Append(loggingEvent);
        }
    }
}
