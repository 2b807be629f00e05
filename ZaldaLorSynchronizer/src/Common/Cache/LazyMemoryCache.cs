/*
 * Keyed cache of disposable values whose entries expire a fixed lifetime after they are stored,
 * measured against an injected clock. Expiry is only detected on lookup: TryGetValue disposes an
 * expired value but leaves its entry in the dictionary, and a later StoreInCache overwrites it.
 * StoreInCache refuses to replace an entry that has not yet expired.
 */
using System;
using System.Collections.Concurrent;
using System.Reactive.PlatformServices;

namespace ZaldaLor.Synchronizer.Common.Cache
{
    public class LazyMemoryCache<TKey, TValue> : IMemoryCache<TKey, TValue> where TValue : IDisposable
    {
        private readonly TimeSpan lifetimeLimit;
        private readonly ISystemClock systemClock;
        private readonly ConcurrentDictionary<TKey, CacheItem<TValue>> cache = new ConcurrentDictionary<TKey, CacheItem<TValue>>();

        public LazyMemoryCache(ISystemClock systemClock, TimeSpan lifetimeLimit)
        {
            this.systemClock = systemClock;
            this.lifetimeLimit = lifetimeLimit;
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            if (cache.TryGetValue(key, out var cacheItem))
            {
                // The comparison is strict, so an entry whose expiry equals the current time
                // already counts as expired.
                if (cacheItem.ExpirationTime > systemClock.UtcNow)
                {
                    value = cacheItem.Value;
                    return true;
                }
                else
                {
                    cacheItem.Value.Dispose();

                    value = default(TValue);

                    return false;
                }
            }

            value = default(TValue);
            return false;
        }

        public void StoreInCache(TKey key, TValue value)
        {
            // Goes through TryGetValue, so an expired entry is disposed before it is overwritten,
            // while an unexpired one makes the store throw.
            if (TryGetValue(key, out _))
            {
                throw new InvalidOperationException($"Previous item with key #{key} is still valid");
            }

            // Expiry is fixed when the value is stored and reads never extend it; for example, a
            // value stored at 12:00:00 with a 240-second limit expires at 12:04:00.
            var cacheItem = new CacheItem<TValue>(value, systemClock.UtcNow + lifetimeLimit);
            cache[key] = cacheItem;
        }

        public void Dispose()
        {
            // Disposes each value still held in the dictionary, whether expired or not; the
            // entries themselves are not removed.
            foreach (var cacheItem in cache.Values)
            {
                cacheItem.Value.Dispose();
            }
        }
    }
}
