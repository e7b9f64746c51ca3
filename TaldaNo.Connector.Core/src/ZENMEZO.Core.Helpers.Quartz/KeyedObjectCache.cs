using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using log4net;

namespace ZENMEZO.Core.Helpers.Quartz
{
    /// <summary>
    /// An entry of a <see cref="KeyedObjectCache{TKey, TEntry}"/>: it expires when it has not been touched for its time to live
    /// </summary>
    public abstract class KeyedObjectCacheEntry : IDisposable
    {
        /// <summary>
        /// How long the entry lives after it was last touched
        /// </summary>
        public TimeSpan TimeToLive { get; private set; }

        /// <summary>
        /// When the entry was added or last touched (UTC)
        /// </summary>
        public DateTime LastTouched { get; set; }

        /// <summary>
        /// Create an entry living for a time
        /// </summary>
        protected KeyedObjectCacheEntry(TimeSpan timeToLive)
        {
            TimeToLive = timeToLive;
            LastTouched = DateTime.UtcNow;
        }

        /// <summary>
        /// Whether the entry has lived out its time
        /// </summary>
        public bool IsExpired(DateTime utcNow)
        {
            return utcNow - LastTouched >= TimeToLive;
        }

        /// <summary>
        /// Release what the entry holds
        /// </summary>
        public abstract void Dispose();
    }

    /// <summary>
    /// A cache of entries by key; expired entries are swept out and disposed
    /// </summary>
    public class KeyedObjectCache<TKey, TEntry> : IDisposable where TEntry : KeyedObjectCacheEntry
    {
        private static readonly ILog s_logger = LogManager.GetLogger("KeyedObjectCache");

        private readonly Dictionary<TKey, TEntry> m_entries = new Dictionary<TKey, TEntry>();
        private readonly int m_sizeLimit;
        private readonly bool m_updateTimestampOnRead;
        private readonly Timer m_sweepTimer;

        /// <summary>
        /// Create a cache
        /// </summary>
        /// <param name="sweepInterval">How often expired entries are swept out</param>
        /// <param name="sizeLimit">The most entries kept; adding past it removes the least recently touched one</param>
        /// <param name="updateTimestampOnRead">Whether a read touches the entry, so that it lives longer</param>
        public KeyedObjectCache(TimeSpan sweepInterval, int sizeLimit, bool updateTimestampOnRead)
        {
            m_sizeLimit = sizeLimit;
            m_updateTimestampOnRead = updateTimestampOnRead;
            m_sweepTimer = new Timer(state => Sweep(), null, sweepInterval, sweepInterval);
        }

        /// <summary>
        /// Get the live entry of a key
        /// </summary>
        /// <returns>False when there is none</returns>
        public bool TryGetValue(TKey key, out TEntry entry)
        {
            lock (m_entries)
            {
                if (!m_entries.TryGetValue(key, out entry) || entry.IsExpired(DateTime.UtcNow))
                {
                    entry = null;
                    return false;
                }
                if (m_updateTimestampOnRead)
                {
                    entry.LastTouched = DateTime.UtcNow;
                }
                return true;
            }
        }

        /// <summary>
        /// Add an entry under a key
        /// </summary>
        /// <param name="key">The key</param>
        /// <param name="entry">The entry</param>
        /// <param name="replace">Whether an entry already under the key is replaced (and disposed); else the new one is not added</param>
        /// <returns>True when the entry was added</returns>
        public bool Add(TKey key, TEntry entry, bool replace)
        {
            var removed = new List<TEntry>();
            lock (m_entries)
            {
                TEntry existing;
                if (m_entries.TryGetValue(key, out existing))
                {
                    if (!replace)
                    {
                        return false;
                    }
                    if (!ReferenceEquals(existing, entry))
                    {
                        removed.Add(existing);
                    }
                    m_entries.Remove(key);
                }
                while (m_entries.Count > 0 && m_entries.Count >= m_sizeLimit)
                {
                    var oldest = m_entries.OrderBy(pair => pair.Value.LastTouched).First();
                    m_entries.Remove(oldest.Key);
                    removed.Add(oldest.Value);
                }
                m_entries[key] = entry;
            }
            DisposeEntries(removed);
            return true;
        }

        /// <summary>
        /// Remove and dispose the expired entries
        /// </summary>
        public void Sweep()
        {
            List<TEntry> expired;
            lock (m_entries)
            {
                var now = DateTime.UtcNow;
                var expiredPairs = m_entries.Where(pair => pair.Value.IsExpired(now)).ToList();
                foreach (var pair in expiredPairs)
                {
                    m_entries.Remove(pair.Key);
                }
                expired = expiredPairs.Select(pair => pair.Value).ToList();
            }
            DisposeEntries(expired);
        }

        /// <summary>
        /// Stop sweeping and dispose every entry
        /// </summary>
        public void Dispose()
        {
            m_sweepTimer.Dispose();
            List<TEntry> all;
            lock (m_entries)
            {
                all = m_entries.Values.ToList();
                m_entries.Clear();
            }
            DisposeEntries(all);
        }

        private static void DisposeEntries(IEnumerable<TEntry> entries)
        {
            foreach (var entry in entries)
            {
                try
                {
                    entry.Dispose();
                }
                catch (Exception e)
                {
                    s_logger.WarnFormat("Failed to dispose a cache entry: {0}", e);
                }
            }
        }
    }
}
