/*
 * Wraps a value with the time it was stored and decides when it is stale. Staleness is judged by
 * age in seconds or, when the ClearCacheDailyAt setting is present, once per local day after a set
 * time. The clock and settings can be injected; the one-argument constructor uses the system
 * clock, the real app settings and the current time.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Reactive.PlatformServices;
using Microsoft.TeamFoundation.Common;

namespace ZaldaLor.Synchronizer.Utils
{
    public class CachedObject<T>
    {
        private readonly DateTimeOffset updateTime;
        private readonly NameValueCollection appSettings;
        private readonly ISystemClock systemClock;
        public readonly T Value;

        public CachedObject(T value, ISystemClock systemClock, DateTimeOffset updateDateTime, NameValueCollection appSettings)
        {
            Value = value;
            this.systemClock = systemClock;
            this.appSettings = appSettings;
            updateTime = updateDateTime;
        }
        
        public CachedObject(T value)
        {
            Value = value;
            systemClock = new DefaultSystemClock();
            appSettings = ConfigurationManager.AppSettings;
            updateTime = systemClock.UtcNow;
        }

        public int GetCacheAgeInSeconds()
        {
            // The cast truncates, so 59.9 seconds reports 59.
            return (int) (systemClock.UtcNow - updateTime).TotalSeconds;
        }

        public override string ToString() {
            return $"CachedObject[UpdateTime = {updateTime}, Value = ({Value})]";
        }

        public bool ShouldBeRecached(int maxAgeOfCacheInSeconds)
        {
            var dailyClearTimeConfigValue = appSettings["ClearCacheDailyAt"];

            if (dailyClearTimeConfigValue.IsNullOrEmpty())
            {
                return GetCacheAgeInSeconds() > maxAgeOfCacheInSeconds;
            }
            
            // With a daily clear time, maxAgeOfCacheInSeconds is ignored. Example with "03:00":
            // stored yesterday, now 02:00 gives false and 03:01 gives true. A value stored today
            // in local time gives false.
            var isToDayUpdate = updateTime.ToLocalTime().Date == systemClock.UtcNow.ToLocalTime().Date;
            
            if (isToDayUpdate)
            {
                return false;
            }
            
            // Convert.ToDateTime parses with the current culture and throws FormatException on a
            // value it cannot read.
            var dailyClearTime = Convert.ToDateTime(dailyClearTimeConfigValue).TimeOfDay;
            
            return systemClock.UtcNow.ToLocalTime().TimeOfDay > dailyClearTime;
        }
    }
}
