using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TaldaNo.Connector.Core.Library;

namespace TaldaNo.Connector.Core
{
    /// <summary>
    /// Helpers on sequences
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Join the items of a sequence into one string
        /// </summary>
        /// <param name="items">The items</param>
        /// <param name="separator">Put between two items</param>
        /// <param name="selector">Turns an item into text; ToString when null</param>
        public static string DumpToString<T>(this IEnumerable<T> items, string separator = ", ", Func<T, string> selector = null)
        {
            return string.Join(separator, items.Select(selector ?? (item => item == null ? "null" : item.ToString())));
        }

        /// <summary>
        /// Run an action on each item in parallel, carrying the current <see cref="ProxyOperationContext"/>
        /// </summary>
        public static void ParallelForEach<T>(this IEnumerable<T> items, int maxDegreeOfParallelism, CancellationToken cancelToken, Action<T> action)
        {
            ProxyOperationContext.ParallelForEach(items, maxDegreeOfParallelism, cancelToken, action);
        }
    }
}
