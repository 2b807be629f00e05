/*
 * Caches Jira license checks per sync profile Guid in an instance dictionary, with two age limits
 * that depend on whether the cached license was valid. Below the fresh limit the cached license is
 * returned. Between the fresh and old limits a refetch is tried, and its failure falls back to the
 * cached license. Past the old limit, or with nothing cached, the license is fetched and any error
 * reaches the caller.
 */
using log4net;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Models;
using System;
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Services
{
    public class LicenseService : ILicenseService
    {
        /// <summary>
        /// Valid licenses are fresh under 1440 min (24 h) and usable as a fallback under 2880 min
        /// (48 h); invalid ones use 10 and 20 min.
        /// </summary>
        private const int FRESH_CACHED_VALID_LICENSE_AGE_IN_MINUTES = 1440;
        private const int OLD_CACHED_VALID_LICENSE_AGE_IN_MINUTES = 2880;
        private const int FRESH_CACHED_INVALID_LICENSE_AGE_IN_MINUTES = 10;
        private const int OLD_CACHED_INVALID_LICENSE_AGE_IN_MINUTES = 20;
        private static readonly ILog Log = LogManager.GetLogger(typeof(LicenseService));
        private readonly IJiraService jiraService;
        private readonly IDictionary<Guid, License> licenses = new Dictionary<Guid, License>();

        public LicenseService(IJiraService jiraService)
        {
            this.jiraService = jiraService ?? throw new ArgumentNullException(nameof(jiraService));
        }

        public License GetLicense(SyncProfile profile)
        {
            var cachedLicense = licenses.ContainsKey(profile.Guid) ? licenses[profile.Guid] : null;
            if (cachedLicense != null)
            {
                var freshCacheAgeInMinutes = cachedLicense.IsLicenseValid ? FRESH_CACHED_VALID_LICENSE_AGE_IN_MINUTES : FRESH_CACHED_INVALID_LICENSE_AGE_IN_MINUTES;
                var oldCacheAgeInMinutes = cachedLicense.IsLicenseValid ? OLD_CACHED_VALID_LICENSE_AGE_IN_MINUTES : OLD_CACHED_INVALID_LICENSE_AGE_IN_MINUTES;
                var licenseAgeInMinutes = (DateTime.Now - cachedLicense.LastFetchTime).TotalMinutes;

                if (licenseAgeInMinutes < freshCacheAgeInMinutes)
                {
                    return cachedLicense;
                }

                // Example: a valid license fetched 30 h ago (1800 min) is past 1440 but under
                // 2880, so a refetch is tried here.
                if (licenseAgeInMinutes < oldCacheAgeInMinutes)
                {
                    try
                    {
                        var freshLicense = FetchLicense(profile);
                        // Only a valid fresh license replaces the entry. An invalid result keeps
                        // the old license and its LastFetchTime, so the next call tries again.
                        if (freshLicense.IsLicenseValid)
                        {
                            cachedLicense = freshLicense;
                            licenses[profile.Guid] = cachedLicense;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Warn($"Could not fetch license, using cached license, The error was: {e.Message}");
                    }

                    return cachedLicense;
                }
            }

            // Reached with no entry or with an entry past its old limit; an exception from this
            // fetch is not caught.
            cachedLicense = FetchLicense(profile);
            licenses[profile.Guid] = cachedLicense;
            return cachedLicense;
        }

        private License FetchLicense(SyncProfile syncProfile)
        {
            // Cloud Jira is checked by URL alone, other Jira with the profile's user and password.
            // An ErrorMessage is only logged, and the license is still returned and cached.
            var license = syncProfile.OnDemandJira ? jiraService.CheckLicenseForOnDemandJira(syncProfile.JiraUrl) : jiraService.CheckLicenseForBtfJira(syncProfile.JiraUrl, syncProfile.JiraUser, syncProfile.JiraPassword);
            if (!string.IsNullOrEmpty(license.ErrorMessage))
            {
                Log.Warn(license.ErrorMessage);
            }
            return license;
        }
    }
}
