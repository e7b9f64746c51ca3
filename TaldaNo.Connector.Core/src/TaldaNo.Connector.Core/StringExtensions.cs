namespace TaldaNo.Connector.Core
{
    /// <summary>
    /// Helpers on strings
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Bytes a string object takes besides its characters
        /// </summary>
        private const long STRING_OVERHEAD_BYTES = 26;

        /// <summary>
        /// Cut a string to a maximum length, noting at its end that it was truncated
        /// </summary>
        /// <param name="value">The string to cut</param>
        /// <param name="maxLength">The most characters kept from the string</param>
        /// <returns>The string itself when it is short enough, else its start and the note</returns>
        public static string Truncate(this string value, int maxLength)
        {
            if (value == null || value.Length <= maxLength)
            {
                return value;
            }
            return value.Substring(0, maxLength) + string.Format("... (truncated {0} of {1} characters)", value.Length - maxLength, value.Length);
        }

        /// <summary>
        /// The bytes of memory a string takes, roughly
        /// </summary>
        public static long EstimatedMemoryUsage(this string value)
        {
            return value == null ? 0 : STRING_OVERHEAD_BYTES + sizeof(char) * (long)value.Length;
        }
    }
}
