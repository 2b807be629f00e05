/*
 * Tests for the common workers and caches, with a settable test clock standing in for the current
 * time so that each cache's lifetime can be stepped through minute by minute or second by second.
 * The worker test stops the loop from inside the work itself: the third call cancels the token
 * that was passed to Run. The two cache tests move the clock in steps and check the state after
 * each step: what is kept, what is rebuilt, and what is disposed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using ZaldaLor.Synchronizer.Common.Cache;
using ZaldaLor.Synchronizer.Common.Workers;

namespace Synchronizer.Tests
{
    public class CommonTests
    {
        /// <summary>
        /// A worker whose work counts its calls and, on the third call, cancels its own token
        /// source, so the loop it runs in has a fixed end.
        /// </summary>
        private class CountingWorker : LongRunningWorker
        {
            public readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
            public int Iterations;

            protected override Task DoWorkAsync(CancellationToken cancellationToken)
            {
                // Cancelling inside the third call means the test expects no fourth call once the
                // token is cancelled.
                if (++Iterations == 3)
                {
                    Cancellation.Cancel();
                }
                return Task.CompletedTask;
            }
        }

        private class Disposable : IDisposable
        {
            public int Disposed;
            public void Dispose() => Disposed++;
        }

        /// <summary>
        /// This clock is shared by both cache tests through their factories; moving UtcNow is what
        /// makes a lifetime elapse.
        /// </summary>
        private readonly AnalyticsTests.TestClock clock = new AnalyticsTests.TestClock();

        [Fact]
        public async Task Long_running_worker_repeats_until_cancelled()
        {
            var worker = new CountingWorker();

            await worker.Run(worker.Cancellation.Token);

            Assert.Equal(3, worker.Iterations);
        }

        [Fact]
        public void Lazy_memory_cache_keeps_an_item_for_its_lifetime_then_disposes_and_replaces_it()
        {
            var cache = new MemoryCacheFactory(clock).CreateLazyMemoryCache<string, Disposable>(TimeSpan.FromMinutes(5));
            var first = new Disposable();
            cache.StoreInCache("a", first);

            // At 4 of the 5 minutes the item is still live, so the same instance is read back and
            // a second store under the same key is refused.
            clock.UtcNow = clock.UtcNow.AddMinutes(4);
            Assert.True(cache.TryGetValue("a", out var found));
            Assert.Same(first, found);
            Assert.Throws<InvalidOperationException>(() => cache.StoreInCache("a", new Disposable()));

            // At exactly 5 minutes (4 + 1) the item counts as expired. The read misses, the old
            // item is disposed once, and the key takes a new item.
            clock.UtcNow = clock.UtcNow.AddMinutes(1);
            Assert.False(cache.TryGetValue("a", out _));
            Assert.Equal(1, first.Disposed);
            var second = new Disposable();
            cache.StoreInCache("a", second);
            Assert.True(cache.TryGetValue("a", out found));
            Assert.Same(second, found);
        }

        [Fact]
        public void Single_item_cache_builds_on_first_read_and_again_only_after_expiry()
        {
            var builds = 0;
            // The builder returns 1, 2, 3 on successive builds, so each value read shows how many
            // builds have run.
            var cache = new SingleItemCacheFactory(clock).Create(() => ++builds, TimeSpan.FromMinutes(1));

            Assert.Equal(1, (int)cache);
            clock.UtcNow = clock.UtcNow.AddSeconds(59);
            Assert.Equal(1, (int)cache);
            // At 59 s the first value is still served. At 60 s it has expired, and the read builds
            // again (2). Revalidate then forces the next read to build a third time.
            clock.UtcNow = clock.UtcNow.AddSeconds(1);
            Assert.Equal(2, (int)cache);
            cache.Revalidate();
            Assert.Equal(3, (int)cache);
        }
    }
}
