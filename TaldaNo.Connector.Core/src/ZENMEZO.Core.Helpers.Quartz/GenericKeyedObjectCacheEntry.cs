using System;

namespace ZENMEZO.Core.Helpers.Quartz
{
    /// <summary>
    /// A cache entry holding one value, disposed with the entry when it is disposable
    /// </summary>
    public class GenericKeyedObjectCacheEntry<T> : KeyedObjectCacheEntry
    {
        /// <summary>
        /// The value held
        /// </summary>
        public T Value { get; private set; }

        /// <summary>
        /// Create an entry holding a value for a time
        /// </summary>
        public GenericKeyedObjectCacheEntry(T value, TimeSpan timeToLive)
            : base(timeToLive)
        {
            Value = value;
        }

        /// <summary>
        /// Dispose the value when it is disposable
        /// </summary>
        public override void Dispose()
        {
            (Value as IDisposable)?.Dispose();
        }
    }
}
