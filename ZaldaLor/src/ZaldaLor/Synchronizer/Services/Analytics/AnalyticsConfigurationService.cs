/*
 * Answers whether analytics is enabled, using a lazily created single-item cache that loads the
 * flag from the SYNCHRONIZER.ANALYTICSON application setting. When that row is absent or its value
 * does not parse as a bool, the load falls back to the web.config synchronizer, which decides the
 * value and writes it to the database. Writes go straight to the database and then revalidate the
 * cache, so reads and writes share one settings row and one cache instance.
 */
using System;
using System.IO;
using log4net;
using ZaldaLor.Synchronizer.Common.Cache;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Services.Analytics
{
    public class AnalyticsConfigurationService : IAnalyticsConfigurationService
    {
        /// <summary>
        /// Lifetime handed to the cache factory together with ReadFromDb as the loader.
        /// </summary>
        private readonly TimeSpan cacheTime = TimeSpan.FromMinutes(5);
        private readonly Lazy<SingleItemCache<bool>> enabled;
        private readonly IAnalyticsDbAndWebConfigSynchronizer analyticsDbAndWebConfigSynchronizer;
        private readonly ISyncProfileService syncProfileService;

        public AnalyticsConfigurationService(IAnalyticsDbAndWebConfigSynchronizer analyticsDbAndWebConfigSynchronizer,
            ISingleItemCacheFactory singleItemCacheFactory, ISyncProfileService syncProfileService)
        {
            this.analyticsDbAndWebConfigSynchronizer = analyticsDbAndWebConfigSynchronizer ??
                                                       throw new ArgumentNullException(
                                                           nameof(analyticsDbAndWebConfigSynchronizer));
            this.syncProfileService =
                syncProfileService ?? throw new ArgumentNullException(nameof(syncProfileService));
            // The cache is built on first use of enabled.Value, which is the first IsAnalyticsOn
            // or UpdateAnalyticsConfigurationInDb call, not at construction.
            enabled = new Lazy<SingleItemCache<bool>>(() =>
                singleItemCacheFactory.Create(ReadFromDb, cacheTime));
        }

        /// <summary>
        /// Upserts the setting row: an existing row gets a new value and a UTC change stamp,
        /// otherwise a new row is added. bool.ToString gives "True" or "False", which bool.TryParse
        /// in ReadFromDb reads back case-insensitively.
        /// </summary>
        public void UpdateAnalyticsConfigurationInDb(bool analyticsOn)
        {
            using (var applicationSettingsContext = syncProfileService.GetApplicationSettingsContext())
            {
                var configRead = applicationSettingsContext.ApplicationSettings.Find("SYNCHRONIZER.ANALYTICSON");
                if (configRead != null)
                {
                    configRead.Value = analyticsOn.ToString();
                    configRead.ChangedDate = DateTime.UtcNow;
                }
                else
                {
                    var analyticsOnSetting = new ApplicationSetting("SYNCHRONIZER.ANALYTICSON", analyticsOn.ToString());
                    applicationSettingsContext.ApplicationSettings.Add(analyticsOnSetting);
                }

                applicationSettingsContext.SaveChanges();
            }
            // Runs only after SaveChanges, so any reload the cache does here reads the row just
            // saved rather than the older cached value.
            enabled.Value.Revalidate();
        }

        public bool IsAnalyticsOn()
        {
            // Relies on SingleItemCache's own conversion to bool to give the cached flag.
            return (bool)enabled.Value;
        }

        /// <summary>
        /// Loader used by the cache. A missing row gives a null Value, and TryParse fails on it
        /// just as on text such as "yes", so both cases fall through to the web.config path.
        /// </summary>
        private bool ReadFromDb()
        {
            using (var applicationSettingsContext = syncProfileService.GetApplicationSettingsContext())
            {
                var configRead = applicationSettingsContext.ApplicationSettings.Find("SYNCHRONIZER.ANALYTICSON");
                
                if (bool.TryParse(configRead?.Value, out var isAnalyticsOn))
                {
                    return isAnalyticsOn;
                }
            }

            return analyticsDbAndWebConfigSynchronizer.UpdateDbWithWebConfigValue();
        }
    }
}
