using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using TaldaNo.Connector.Core.Library;
using Xunit;

namespace TaldaNo.Connector.Core.Tests
{
    public class ProxyOperationContextTests
    {
        public ProxyOperationContextTests()
        {
            TestEnvironment.ClearSettings();
            ProxyOperationContext.Current.SetExpiryTimeout(0);
        }

        [Fact]
        public void ContextIsCarriedIntoParallelWorkAndTasks()
        {
            ProxyOperationContext.Current.SetExpiryTimeout(60);
            var expiry = ProxyOperationContext.Current.ExpiryTime;
            var seen = new ConcurrentBag<DateTime>();

            ProxyOperationContext.ParallelForEach(Enumerable.Range(0, 16), 4, CancellationToken.None, i =>
            {
                seen.Add(ProxyOperationContext.Current.ExpiryTime);
                Thread.Sleep(10);
            });
            Assert.Equal(16, seen.Count);
            Assert.All(seen, value => Assert.Equal(expiry, value));

            var selected = ProxyOperationContext.ParallelSelect(Enumerable.Range(0, 4), 2, CancellationToken.None,
                i => new[] { ProxyOperationContext.Current.ExpiryTime }).ToList();
            Assert.Equal(4, selected.Count);
            Assert.All(selected, value => Assert.Equal(expiry, value));

            DateTime inTask = DateTime.MinValue;
            bool cancellable = false;
            ProxyOperationContext.StartTask(() =>
            {
                inTask = ProxyOperationContext.Current.ExpiryTime;
                cancellable = ProxyOperationContext.Current.CancellationToken.CanBeCanceled;
            }, CancellationToken.None).Wait();
            Assert.Equal(expiry, inTask);
            Assert.True(cancellable);
            Assert.Equal(expiry, ProxyOperationContext.Current.ExpiryTime);
        }

        [Fact]
        public void CancellationStopsTheWork()
        {
            var source = new CancellationTokenSource();
            source.Cancel();
            int ran = 0;
            Assert.ThrowsAny<OperationCanceledException>(() =>
                ProxyOperationContext.ParallelForEach(Enumerable.Range(0, 8), 4, source.Token, i => Interlocked.Increment(ref ran)));
            Assert.ThrowsAny<OperationCanceledException>(() =>
                ProxyOperationContext.ParallelForEach(Enumerable.Range(0, 8), 1, source.Token, i => Interlocked.Increment(ref ran)));
            Assert.ThrowsAny<OperationCanceledException>(() =>
                ProxyOperationContext.ForEach(Enumerable.Range(0, 8), source.Token, i => Interlocked.Increment(ref ran)));
            Assert.Equal(0, ran);

            // single-threaded work runs in order on the calling thread
            var order = new System.Collections.Generic.List<int>();
            int caller = Thread.CurrentThread.ManagedThreadId;
            ProxyOperationContext.ParallelForEach(Enumerable.Range(0, 5), 1, i => { Assert.Equal(caller, Thread.CurrentThread.ManagedThreadId); order.Add(i); });
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, order);
            Assert.True(ProxyOperationContext.RunOnSingleThread(0));
            Assert.False(ProxyOperationContext.RunOnSingleThread(-1));
        }

        [Fact]
        public void ExpiryAndTimeThreshold()
        {
            var context = ProxyOperationContext.Current;
            context.SetExpiryTimeout(2);
            Assert.InRange(context.AllowedTimeToRun.TotalSeconds, 1.9, 2.0);
            Assert.False(ProxyOperationContext.TimeThresholdPassed(50));
            Thread.Sleep(1200);
            Assert.InRange(ProxyOperationContext.PercentageTimeRan(), 55, 99);
            Assert.True(ProxyOperationContext.TimeThresholdPassed(50));
            bool passedInTask = false;
            ProxyOperationContext.StartTask(() => passedInTask = ProxyOperationContext.TimeThresholdPassed(50), CancellationToken.None).Wait();
            Assert.True(passedInTask, "work started late in the operation sees the time already used");
            Assert.True(context.CancellationToken.WaitHandle.WaitOne(3000));

            context.SetExpiryTimeout(-1);
            Assert.Equal(DateTime.MaxValue, context.ExpiryTime);
            Assert.False(context.CancellationToken.IsCancellationRequested);
        }
    }
}
