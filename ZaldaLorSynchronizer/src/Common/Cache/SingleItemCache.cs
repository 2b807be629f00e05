/*
 * Holds one value produced by a factory delegate and refreshes it when it is read after its
 * interval has passed. Reads go through the implicit conversion to T, which refreshes only if it
 * can take the lock without waiting; a reader that finds the lock held gets the current value
 * immediately. Revalidate forces a refresh and waits up to five seconds for the lock.
 */
using System;
using System.Reactive.PlatformServices;
using System.Threading;

namespace ZaldaLor.Synchronizer.Common.Cache
{
    public class SingleItemCache<T>
    {
        private readonly ISystemClock clock;
        private readonly Func<T> valueFactory;
        private readonly TimeSpan expirationTime;

        private readonly object padlock = new object();
        private DateTimeOffset nextUpdate;
        private T value;

        public SingleItemCache(ISystemClock clock, Func<T> valueFactory, TimeSpan expirationTime)
        {
            this.clock = clock;
            this.valueFactory = valueFactory;
            this.expirationTime = expirationTime;

            // Starting with a deadline of "now" makes the first conversion see the value as due
            // for a refresh.
            this.nextUpdate = this.clock.UtcNow;
            // This assignment goes through the implicit conversion. Because nextUpdate equals the
            // current time, the factory runs here, so the value is computed during construction
            // and the next refresh falls one interval later.
            this.value = this;
        }

        public static implicit operator T(SingleItemCache<T> item)
        {
            TryUpdateValueIfOutdatedAndNoOtherUpdateAlreadyInProgress(item);

            return item.value;
        }

        public void Revalidate()
        {
            // If the lock is not obtained within five seconds, the refresh is skipped without any
            // signal to the caller.
            if (Monitor.TryEnter(padlock, TimeSpan.FromSeconds(5)))
            {
                try
                {
                    // The deadline moves before the factory is called, so if the factory throws,
                    // the old value stays in place until the next deadline.
                    nextUpdate = clock.UtcNow.Add(expirationTime);
                    value = valueFactory.Invoke();
                }
                finally
                {
                    Monitor.Exit(padlock);
                }
            }
        }

        private static void TryUpdateValueIfOutdatedAndNoOtherUpdateAlreadyInProgress(SingleItemCache<T> item)
        {
            // A zero timeout means readers never block behind a refresh in progress; they return
            // whatever value is currently stored.
            if (Monitor.TryEnter(item.padlock, TimeSpan.Zero))
            {
                try
                {
                    var utcNow = item.clock.UtcNow;
                    // Uses <=, so a read exactly at the deadline refreshes. For example, with a 60
                    // s interval refreshed at 10:00:00, a read at 10:01:00 refreshes and one at
                    // 10:00:59 does not.
                    if (item.nextUpdate <= utcNow)
                    {
                        item.nextUpdate = utcNow.Add(item.expirationTime);
                        item.value = item.valueFactory.Invoke();
                    }
                }
                finally
                {
                    Monitor.Exit(item.padlock);
                }
            }
        }
    }
}
