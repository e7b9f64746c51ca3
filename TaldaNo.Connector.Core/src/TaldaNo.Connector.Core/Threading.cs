using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TaldaNo.Connector.Core
{
    /// <summary>
    /// Starts parallel work on the thread pool
    /// </summary>
    public static class Threading
    {
        /// <summary>
        /// Run an action on each item in parallel
        /// </summary>
        public static void ParallelForEach<T>(IEnumerable<T> items, ParallelOptions options, Action<T> action)
        {
            Parallel.ForEach(items, options, action);
        }

        /// <summary>
        /// Start an action as a task
        /// </summary>
        public static Task StartTask(Action action, TaskCreationOptions options, CancellationToken cancelToken)
        {
            return Task.Factory.StartNew(action, cancelToken, options, TaskScheduler.Default);
        }
    }
}
