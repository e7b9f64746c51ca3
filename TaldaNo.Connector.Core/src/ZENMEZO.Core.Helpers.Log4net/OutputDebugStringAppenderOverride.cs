using log4net.Appender;
using log4net.Core;

namespace ZENMEZO.Core.Helpers.Log4net
{
    /// <summary>
    /// Appends a message to VisualStudio's debugger we override 
    /// to add common properties
    /// </summary>
    public class OutputDebugStringAppenderOverride : OutputDebugStringAppender
    {
        /// <summary>
        /// Construct
        /// </summary>
        public OutputDebugStringAppenderOverride()
        {
        }

        protected override void Append(LoggingEvent loggingEvent)
        {
            CommonAppenderHelper.RenderCommonProperties(loggingEvent);
            base.Append(loggingEvent);
        }
    }
}
