using System;
using System.Collections.Generic;

namespace TaldaNo.Connector.Core
{
    /// <summary>
    /// Values kept per thread under a key
    /// </summary>
    public static class ThreadContext
    {
        /// <summary>
        /// The values of the current thread
        /// </summary>
        [ThreadStatic]
        private static Dictionary<string, object> s_values;

        private static Dictionary<string, object> Values
        {
            get { return s_values ?? (s_values = new Dictionary<string, object>()); }
        }

        /// <summary>
        /// Get the current thread's value for a key; on the first read it is created and stored
        /// </summary>
        /// <param name="key">The key of the value</param>
        /// <param name="create">Creates the value when the thread has none yet</param>
        /// <returns>The thread's value</returns>
        public static T Value<T>(string key, Func<T> create)
        {
            object value;
            if (!Values.TryGetValue(key, out value))
            {
                value = create();
                Values[key] = value;
            }
            return (T)value;
        }

        /// <summary>
        /// Set the current thread's value for a key
        /// </summary>
        /// <param name="key">The key of the value</param>
        /// <param name="value">The value to store</param>
        public static void Set(string key, object value)
        {
            Values[key] = value;
        }
    }
}
