namespace TaldaNo.Connector.Core
{
    /// <summary>
    /// A logger the core can write to without knowing the logging library
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Log a formatted debug message
        /// </summary>
        void DebugFormat(string log, params object[] args);

        /// <summary>
        /// Log a formatted error message
        /// </summary>
        void ErrorFormat(string log, params object[] args);

        /// <summary>
        /// Log a formatted warning message
        /// </summary>
        void WarnFormat(string log, params object[] args);

        /// <summary>
        /// Log a formatted message only wanted when uber verbose logging is on
        /// </summary>
        void UberVerboseFormat(string log, params object[] args);
    }
}
