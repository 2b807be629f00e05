/*
 * Builds LazyMemoryCache instances that all share the single clock given to this factory, so every
 * cache it creates judges expiry against the same time source.
 */
using System;
using System.Reactive.PlatformServices;

namespace ZaldaLor.Synchronizer.Common.Cache
{
    public class MemoryCacheFactory : IMemoryCacheFactory
    {
        private readonly ISystemClock systemClock;

        public MemoryCacheFactory(ISystemClock systemClock)
        {
            this.systemClock = systemClock;
        }

        public IMemoryCache<TKey, TValue> CreateLazyMemoryCache<TKey, TValue>(TimeSpan lifetimeLimit) where TValue : IDisposable
        {
            return new LazyMemoryCache<TKey, TValue>(systemClock, lifetimeLimit);
        }
    }
}
