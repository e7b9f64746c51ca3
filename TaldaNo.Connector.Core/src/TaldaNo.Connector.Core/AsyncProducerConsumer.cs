using System;
using System.Collections.Generic;
using System.Threading;
using log4net;

namespace TaldaNo.Connector.Core
{
    /// <summary>
    /// Queues items from any thread and hands them in batches to a consumer on a thread of its own
    /// </summary>
    public class AsyncProducerConsumer<T>
    {
        private static readonly ILog s_logger = LogManager.GetLogger("AsyncProducerConsumer");

        private readonly Action<IEnumerable<T>> m_consumer;
        private readonly int m_idleWaitMilliseconds;
        private readonly Queue<T> m_queue = new Queue<T>();
        private readonly object m_lock = new object();
        private readonly List<Thread> m_threads = new List<Thread>();
        private long m_queuedMemory;
        private int m_dropped;
        private int m_consuming;
        private int m_flushing;
        private bool m_stopping;

        /// <summary>
        /// How long to wait for more items once the first one is queued, so that they go out together
        /// </summary>
        public TimeSpan MinWaitForItems { get; set; }

        /// <summary>
        /// The most items handed to the consumer at once
        /// </summary>
        public int MaximumBatchSize { get; set; }

        /// <summary>
        /// The most items that may wait; more are dropped
        /// </summary>
        public int MaximumQueuedEvents { get; set; }

        /// <summary>
        /// The most memory the waiting items may take; more are dropped
        /// </summary>
        public long MaxMemoryUsage { get; set; }

        /// <summary>
        /// Tells the memory an item takes
        /// </summary>
        public Func<T, long> MemoryUsageDelegate { get; set; }

        /// <summary>
        /// An item was dropped since too many are waiting (item, count waiting)
        /// </summary>
        public event Action<T, int> OnCountExceeded;

        /// <summary>
        /// An item was dropped since the waiting ones take too much memory (item, memory waiting)
        /// </summary>
        public event Action<T, long> OnMemoryExceeded;

        /// <summary>
        /// Items are taken again after some were dropped (number dropped)
        /// </summary>
        public event Action<int> OnResuming;

        /// <summary>
        /// Create the queue and start its consumer thread
        /// </summary>
        /// <param name="name">Name of the consumer threads</param>
        /// <param name="consumer">Takes each batch</param>
        /// <param name="consumerThreadCount">How many threads consume</param>
        /// <param name="idleWaitMilliseconds">How long an idle consumer thread sleeps between checks</param>
        /// <param name="priority">Priority of the consumer threads</param>
        /// <param name="isBackground">Whether the consumer threads let the process end</param>
        public AsyncProducerConsumer(string name, Action<IEnumerable<T>> consumer, int consumerThreadCount, int idleWaitMilliseconds,
            ThreadPriority priority, bool isBackground)
        {
            m_consumer = consumer;
            m_idleWaitMilliseconds = Math.Max(1, idleWaitMilliseconds);
            MaximumBatchSize = int.MaxValue;
            MaximumQueuedEvents = int.MaxValue;
            MaxMemoryUsage = long.MaxValue;
            for (int i = 0; i < Math.Max(1, consumerThreadCount); i++)
            {
                var thread = new Thread(Consume) { Name = name, Priority = priority, IsBackground = isBackground };
                m_threads.Add(thread);
                thread.Start();
            }
        }

        /// <summary>
        /// Queue an item for the consumer; it is dropped when the queue is full
        /// </summary>
        public void Produce(T item)
        {
            long memory = MemoryUsageDelegate == null ? 0 : MemoryUsageDelegate(item);
            Action raise = null;
            lock (m_lock)
            {
                if (m_stopping)
                {
                    return;
                }
                if (m_queue.Count >= MaximumQueuedEvents)
                {
                    int count = m_queue.Count;
                    m_dropped++;
                    raise = () => OnCountExceeded?.Invoke(item, count);
                }
                else if (m_queuedMemory + memory > MaxMemoryUsage)
                {
                    long queuedMemory = m_queuedMemory;
                    m_dropped++;
                    raise = () => OnMemoryExceeded?.Invoke(item, queuedMemory);
                }
                else
                {
                    if (m_dropped > 0)
                    {
                        int dropped = m_dropped;
                        m_dropped = 0;
                        raise = () => OnResuming?.Invoke(dropped);
                    }
                    m_queue.Enqueue(item);
                    m_queuedMemory += memory;
                    Monitor.PulseAll(m_lock);
                }
            }
            raise?.Invoke();
        }

        /// <summary>
        /// Wait until every queued item is consumed
        /// </summary>
        /// <param name="timeout">The most milliseconds to wait</param>
        /// <returns>True when all were consumed, false on timeout</returns>
        public bool Flush(int timeout)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout);
            lock (m_lock)
            {
                m_flushing++;
                try
                {
                    Monitor.PulseAll(m_lock);
                    while (m_queue.Count > 0 || m_consuming > 0)
                    {
                        TimeSpan left = deadline - DateTime.UtcNow;
                        if (left <= TimeSpan.Zero || m_stopping)
                        {
                            return false;
                        }
                        Monitor.Wait(m_lock, left);
                    }
                }
                finally
                {
                    m_flushing--;
                }
            }
            return true;
        }

        /// <summary>
        /// Hand on what is queued, then end the consumer thread
        /// </summary>
        public void Stop()
        {
            lock (m_lock)
            {
                m_stopping = true;
                Monitor.PulseAll(m_lock);
            }
            foreach (var thread in m_threads)
            {
                if (thread != Thread.CurrentThread)
                {
                    thread.Join();
                }
            }
        }

        private void Consume()
        {
            while (true)
            {
                List<T> batch = new List<T>();
                lock (m_lock)
                {
                    while (m_queue.Count == 0 && !m_stopping)
                    {
                        Monitor.Wait(m_lock, m_idleWaitMilliseconds);
                    }
                    if (m_queue.Count == 0)
                    {
                        return;
                    }
                    DateTime waitUntil = DateTime.UtcNow + MinWaitForItems;
                    TimeSpan remaining;
                    while (m_queue.Count < MaximumBatchSize && m_flushing == 0 && !m_stopping && (remaining = waitUntil - DateTime.UtcNow) > TimeSpan.Zero)
                    {
                        Monitor.Wait(m_lock, remaining);
                    }
                    while (m_queue.Count > 0 && batch.Count < MaximumBatchSize)
                    {
                        T item = m_queue.Dequeue();
                        m_queuedMemory -= MemoryUsageDelegate == null ? 0 : MemoryUsageDelegate(item);
                        batch.Add(item);
                    }
                    if (batch.Count == 0)
                    {
                        continue;
                    }
                    m_consuming++;
                }
                try
                {
                    m_consumer(batch);
                }
                catch (Exception e)
                {
                    s_logger.WarnFormat("Consumer of {0} failed on a batch of {1}: {2}", Thread.CurrentThread.Name, batch.Count, e);
                }
                finally
                {
                    lock (m_lock)
                    {
                        m_consuming--;
                        Monitor.PulseAll(m_lock);
                    }
                }
            }
        }
    }
}
