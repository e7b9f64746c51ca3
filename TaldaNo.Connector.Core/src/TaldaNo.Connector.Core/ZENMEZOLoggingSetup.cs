using System;
using TaldaNo.Connector.Core.Library;

namespace TaldaNo.Connector.Core
{
    /// <summary>
    /// How the core gets its loggers and how much it logs
    /// </summary>
    public static class ZENMEZOLoggingSetup
    {
        /// <summary>
        /// Creates the core's logger of a name
        /// </summary>
        private static Func<string, ILogger> s_coreLoggerRetrieval;

        /// <summary>
        /// Set how the core creates its logger of a name
        /// </summary>
        /// <param name="retrieval">Creates a logger from its name</param>
        public static void SetCoreLoggerRetrieval(Func<string, ILogger> retrieval)
        {
            s_coreLoggerRetrieval = retrieval;
        }

        /// <summary>
        /// Whether uber verbose messages are logged (setting Logging.UberVerbose)
        /// </summary>
        public static bool UberVerbose()
        {
            return Settings.GetBool("Logging.UberVerbose", false);
        }
    }
}
