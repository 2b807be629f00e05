/*
 * Pairs a cached value with the absolute time at which LazyMemoryCache starts treating it as
 * expired.
 */
using System;

namespace ZaldaLor.Synchronizer.Common.Cache
{
    public struct CacheItem<T>
    {
        public T Value { get; }
        public DateTimeOffset ExpirationTime { get; }

        public CacheItem(T value, DateTimeOffset expirationTime)
        {
            Value = value;
            ExpirationTime = expirationTime;
        }
    }
}
