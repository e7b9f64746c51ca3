/*
 * Per-thread ambient context, stored through ThreadContext, that carries a cancellation token and
 * an expiry deadline for an operation onto worker threads. Callers set a deadline with
 * SetExpiryTimeout on Current. The loop, select and task helpers capture Current on the calling
 * thread and link its token with the caller's. They then run each work item through Run, which
 * installs a copy of the context on the worker and restores the previous one afterward.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using log4net;

namespace TaldaNo.Connector.Core.Library
{
    public class ProxyOperationContext
    {
        private const string CURRENT_KEY = "trinidad:thread";
        private static readonly ILog s_logger = LogManager.GetLogger(typeof(ProxyOperationContext).Name);

        private DateTime m_expiryTime;

        /// <summary>
        /// Length of the window as it was when ExpiryTime was last set. It does not shrink, so
        /// together with RemainingTimeToRun it gives the share of time used.
        /// </summary>
        public TimeSpan AllowedTimeToRun { get; private set; }

        public CancellationToken CancellationToken { get; private set; }

        // If the current thread doesn't have an operation context,
        // it would make an unbounded one.
        public static ProxyOperationContext Current
        {
            get
            {
                return ThreadContext.Value<ProxyOperationContext>(
                    CURRENT_KEY,
                    () => new ProxyOperationContext());
            }
        }

        public DateTime ExpiryTime
        {
            get { return m_expiryTime; }

            private set
            {
                m_expiryTime = value;
                // Setting the expiry recomputes the window from now; for DateTime.MaxValue the
                // window is effectively unbounded.
                AllowedTimeToRun = RemainingTimeToRun;
            }
        }

        public TimeSpan RemainingTimeToRun
        {
            get { return ExpiryTime - DateTime.UtcNow; }
        }

        public ProxyOperationContext()
        {
            CancellationToken = CancellationToken.None;
            ExpiryTime = DateTime.MaxValue;
        }

        public static void ForEach<T>(
            IEnumerable<T> enumerable,
            CancellationToken cancelToken,
            Action<T> action)
        {
            // Sequential loop that checks the combined ambient and caller token before each item
            // and throws OperationCanceledException once either token is cancelled.
            using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(
                Current.CancellationToken,
                cancelToken);
            
            foreach (var value in enumerable)
            {
                linkedTokenSource.Token.ThrowIfCancellationRequested();
                action(value);
            }
        }

        public static void ParallelForEach<T>(
            IEnumerable<T> enumerable,
            Action<T> action)
        {
            ParallelForEach(
                enumerable,
                Settings.GetInt("degreeOfParallelism", /*defaultValue*/4),
                CancellationToken.None,
                action);
        }

        public static void ParallelForEach<T>(
            IEnumerable<T> enumerable,
            int maxDegreeOfParallelism,
            Action<T> action)
        {
            ParallelForEach(
                enumerable,
                maxDegreeOfParallelism,
                CancellationToken.None,
                action);
        }

        public static void ParallelForEach<T>(
            IEnumerable<T> enumerable,
            int maxDegreeOfParallelism,
            CancellationToken cancelToken,
            Action<T> action)
        {
            var currentContext = Current;
            using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(
                currentContext.CancellationToken,
                cancelToken);

            // A degree of 0 or 1 runs on the calling thread without Run. Any other value,
            // including -1, which ParallelOptions treats as no limit, takes the parallel path.
            if (!RunOnSingleThread(maxDegreeOfParallelism))
            {
                var options = new ParallelOptions
                {
                    CancellationToken = linkedTokenSource.Token,
                    MaxDegreeOfParallelism = maxDegreeOfParallelism
                };

                Threading.ParallelForEach(enumerable, options, value => currentContext.Run(() => action(value), linkedTokenSource.Token));
            }
            else
            {
                foreach (var value in enumerable)
                {
                    linkedTokenSource.Token.ThrowIfCancellationRequested();
                    action(value);
                }
            }
        }

        public static IEnumerable<TOutput> ParallelSelect<TInput, TOutput>(
            IEnumerable<TInput> enumerable,
            Func<TInput, IEnumerable<TOutput>> selector)
        {
            return ParallelSelect(
                enumerable,
                Settings.GetInt("degreeOfParallelism", /*defaultValue*/4),
                CancellationToken.None,
                selector);
        }

        public static IEnumerable<TOutput> ParallelSelect<TInput, TOutput>(
            IEnumerable<TInput> enumerable,
            int maxDegreeOfParallelism,
            CancellationToken cancelToken,
            Func<TInput, IEnumerable<TOutput>> selector)
        {
            // Because this is an iterator, nothing here runs until enumeration starts. Current is
            // read on the enumerating thread, and the linked source is disposed when enumeration
            // ends or the enumerator is disposed.
            var currentContext = Current;
            using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(
                currentContext.CancellationToken,
                cancelToken);

            IEnumerable<TOutput> enumerationThreadsResults;

            // There is no need to buffer if we are going to run on single thread.
            if (!RunOnSingleThread(maxDegreeOfParallelism))
            {
                // Unordered PLINQ without buffering hands each item's outputs to the consumer as
                // soon as they are ready.
                enumerationThreadsResults = enumerable
                    .AsParallel()
                    .WithMergeOptions(ParallelMergeOptions.NotBuffered)
                    .WithDegreeOfParallelism(maxDegreeOfParallelism)
                    .WithCancellation(linkedTokenSource.Token)
                    .SelectMany(v =>
                    {
                        IEnumerable<TOutput> result = null;

                        // ToList forces the selector's lazy output to be produced inside Run, on
                        // the worker under the copied context, rather than later on the consumer
                        // thread.
                        currentContext.Run(() => result = selector(v).ToList(), linkedTokenSource.Token);

                        return result;
                    });
            }
            else
            {
                enumerationThreadsResults = enumerable
                    .SelectMany(selector);
            }

            foreach (var result in enumerationThreadsResults)
            {
                // Cancellation is checked before every yielded output, on both paths.
                linkedTokenSource.Token.ThrowIfCancellationRequested();
                yield return result;
            }
        }

        public static int PercentageTimeRan()
        {
            double remainingTimeToRun = Current.RemainingTimeToRun.TotalSeconds;
            double allowedTimeToRun = Current.AllowedTimeToRun.TotalSeconds;

            // Share of the allowed window already used. With 100 s allowed and 25 s left, the
            // result is 75. Past the deadline the remaining time is negative, so 60 s allowed with
            // -6 s left gives 110.
            return (int)(((allowedTimeToRun - remainingTimeToRun) / allowedTimeToRun) * 100);
        }

        private void Run(Action action, CancellationToken cancelToken)
        {
            ProxyOperationContext originalContext = Current;
            // ExpiryTime is set before AllowedTimeToRun because the ExpiryTime setter recomputes
            // the window from now. The next assignment restores this context's original window, so
            // PercentageTimeRan on the worker matches the caller.
            ProxyOperationContext newContext = new ProxyOperationContext()
            {
                CancellationToken = cancelToken,
                ExpiryTime = ExpiryTime,
                AllowedTimeToRun = AllowedTimeToRun
            };

            ThreadContext.Set(CURRENT_KEY, newContext);

            try
            {
                action();
            }
            finally
            {
                // Restored in finally so that a throwing action does not leave the copy as this
                // thread's context.
                ThreadContext.Set(CURRENT_KEY, originalContext);
            }
        }
        
        public static bool RunOnSingleThread(int maxDegreeOfParallelism)
        {
            return maxDegreeOfParallelism == 0 || maxDegreeOfParallelism == 1;
        }

        public void SetExpiryTimeout(int timeoutSeconds)
        {
            // Zero or negative seconds makes the context unbounded again, with no token and no
            // deadline.
            if (timeoutSeconds <= 0)
            {
                CancellationToken = CancellationToken.None;
                ExpiryTime = DateTime.MaxValue;
                return;
            }

            TimeSpan forTimeSpan = TimeSpan.FromSeconds(timeoutSeconds);
            // The source cancels its token by itself after the timeout, close to ExpiryTime. For
            // example, 30 seconds gives an AllowedTimeToRun of about 30 seconds.
            CancellationToken = new CancellationTokenSource(forTimeSpan).Token;
            ExpiryTime = DateTime.UtcNow + forTimeSpan;
        }

        public static Task StartTask(Action action, CancellationToken cancelToken)
        {
            var currentContext = Current;
            // Not wrapped in using, so the linked source stays undisposed and the task can still
            // observe its token after this method returns.
            var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(
                currentContext.CancellationToken, cancelToken);

            return Threading.StartTask(() => currentContext.Run(action, linkedTokenSource.Token),
                TaskCreationOptions.None,
                linkedTokenSource.Token);
        }

        public static bool TimeThresholdPassed(int percentageTimeThreshold)
        {
            int percentageTimeRan = PercentageTimeRan();

            // The comparison is strictly greater, so with a threshold of 80, exactly 80 percent
            // used returns false.
            if (percentageTimeRan > percentageTimeThreshold)
            {
                s_logger.WarnFormat(
                    "TimeThresholdPassed: AllowedTimeToRun={0}, RemainingTimeToRun={1}, percentageTimeRan={2}, percentageTimeThreshold={3}",
                    Current.AllowedTimeToRun.TotalSeconds, Current.RemainingTimeToRun.TotalSeconds, percentageTimeRan, percentageTimeThreshold);
                return true;
            }

            return false;
        }
    }
}
