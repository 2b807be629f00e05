/*
 * Creates SingleItemCache instances bound to this factory's clock. Because the cache constructor
 * reads through its own conversion, Create runs the value factory once before it returns.
 */
using System;
using System.Reactive.PlatformServices;

namespace ZaldaLor.Synchronizer.Common.Cache
{
    public class SingleItemCacheFactory : ISingleItemCacheFactory
    {
        private readonly ISystemClock clock;

        public SingleItemCacheFactory(ISystemClock clock)
        {
            this.clock = clock;
        }

        public SingleItemCache<T> Create<T>(Func<T> valueFactory, TimeSpan expirationTime)
        {
            return new SingleItemCache<T>(clock, valueFactory, expirationTime);
        }
    }
}
