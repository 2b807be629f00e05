/*
 * Contract for building a SingleItemCache from a value factory and a refresh interval.
 */
using System;

namespace ZaldaLor.Synchronizer.Common.Cache
{
    public interface ISingleItemCacheFactory
    {
        SingleItemCache<T> Create<T>(Func<T> valueFactory, TimeSpan expirationTime);
    }
}
