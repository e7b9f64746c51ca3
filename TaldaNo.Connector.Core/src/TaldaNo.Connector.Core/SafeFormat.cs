using System;
using System.Linq;

namespace TaldaNo.Connector.Core
{
    /// <summary>
    /// String formatting that never throws
    /// </summary>
    public static class SafeFormat
    {
        /// <summary>
        /// Format like string.Format; a format that does not fit its arguments gives the format followed by the arguments
        /// </summary>
        public static string Format(string format, params object[] args)
        {
            try
            {
                return string.Format(format, args);
            }
            catch (FormatException)
            {
                return format + " [" + string.Join(", ", (args ?? new object[0]).Select(arg => arg == null ? "null" : arg.ToString())) + "]";
            }
        }
    }
}
