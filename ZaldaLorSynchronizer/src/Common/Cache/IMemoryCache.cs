/*
 * Contracts for a keyed cache of disposable values, and for a factory that builds such a cache
 * with a fixed lifetime per entry.
 */
using System;

namespace ZaldaLor.Synchronizer.Common.Cache
{
    public interface IMemoryCacheFactory
    {
        IMemoryCache<TKey, TValue> CreateLazyMemoryCache<TKey, TValue>(TimeSpan lifetimeLimit) where TValue : IDisposable;
    }

    public interface IMemoryCache<in TKey, TValue> : IDisposable where TValue : IDisposable
    {
        bool TryGetValue(TKey key, out TValue value);

        void StoreInCache(TKey key, TValue value);
    }
}
