/*
 * Finds the enabled sync profiles that match a Jira check-in scan configuration. A profile matches
 * when its Jira URL and its TFS URL, compared without trailing slashes and ignoring case, match
 * the scan's Jira URL and one of its enabled repositories. The TFS project collection resolved for
 * the profile must also equal that repository's collection. Resolving a collection calls TFS, so
 * results are cached per profile GUID in a static MemoryCache for a configurable number of
 * seconds, shared by every instance. Failed lookups are cached as a sentinel too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Threading;
using log4net;
using ZaldaLor.Synchronizer.Analytics;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Domain.scan;

namespace ZaldaLor.Synchronizer.Services.Checkins
{
    public class AssociatedCheckins
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AssociatedCheckins));
        private readonly ISyncProfileService syncProfileService;
        /// <summary>
        /// Seconds a resolved collection stays cached; 60 unless the overriding constructor
        /// supplies another value.
        /// </summary>
        private readonly int tfsCollectionCacheExpirationTimeoutSeconds = 60;
        private readonly TfsProjectCollectionSourceFactory tfsProjectCollectionSourceFactory;

        /// <summary>
        /// Default cache timeout as 60s.
        /// To override use the constructor taking an expiration override.
        /// </summary>
        public AssociatedCheckins(ISyncProfileService syncProfileService,
            TfsProjectCollectionSourceFactory tfsProjectCollectionSourceFactory)
        {
            this.syncProfileService = syncProfileService;
            this.tfsProjectCollectionSourceFactory = tfsProjectCollectionSourceFactory;
        }

        /// <summary>
        /// Same as the default constructor, but the cache lifetime is given in seconds.
        /// </summary>
        public AssociatedCheckins(ISyncProfileService syncProfileService, int expirationOverrideSeconds,
            TfsProjectCollectionSourceFactory tfsProjectCollectionSourceFactory)
        {
            this.syncProfileService = syncProfileService;
            tfsCollectionCacheExpirationTimeoutSeconds = expirationOverrideSeconds;
            this.tfsProjectCollectionSourceFactory = tfsProjectCollectionSourceFactory;
        }

        /// <summary>
        /// Returns the cached or freshly resolved collection pair for the profile, or null when
        /// none was found. A null lookup is stored as EmptyCollection because MemoryCache cannot
        /// hold null. A later hit on that sentinel turns back into null without calling TFS again
        /// until the entry expires.
        /// </summary>
        private KeyValuePair<string, string>? GetProjectCollection(SyncProfile syncProfile)
        {
            var cacheKey = syncProfile.Guid.ToString();
            if (ThreadsafeCollectionsCache.Contains(cacheKey))
            {
                Log.Debug("Checkins project collection cache hit for 'associated' and profile:" + syncProfile.Name);
                var cachedValue = (KeyValuePair<string, string>?)ThreadsafeCollectionsCache.GetCacheItem(cacheKey)
                    .Value;
                if (!cachedValue.Equals(EmptyCollection)) return cachedValue;

                return null;
            }

            Log.Debug("Checkins project collection cache miss for 'associated' and profile:" + syncProfile.Name);


            var synchronizationProfile = new SynchronizationProfile(syncProfile);
            var projectCollectionSource =
                tfsProjectCollectionSourceFactory.CreateProjectCollectionSource(synchronizationProfile
                    .TfsCredentials);
            var retrievedProjectCollection = projectCollectionSource.GetProjectCollection(syncProfile);

            // Absolute expiry: with the default of 60, the entry is dropped one minute after it is
            // added, however often it is read.
            ThreadsafeCollectionsCache.Add(cacheKey,
                retrievedProjectCollection ?? EmptyCollection,
                DateTimeOffset.Now.AddSeconds(tfsCollectionCacheExpirationTimeoutSeconds));

            return retrievedProjectCollection;
        }

        /// <summary>
        /// Pairs every enabled profile with the Jira URL with every enabled repository, then keeps
        /// the pairs whose TFS URL matches. Only then does it resolve the collection, so TFS
        /// lookups happen only for surviving pairs. The collection is compared on the pair's Value.
        /// A profile matching several repositories appears once after Distinct.
        /// </summary>
        public IList<SyncProfile> GetMatchingProfilesFor(JiraCheckinsScanConfig jiraCheckinsScanConfig,
            CancellationToken cancellationToken)
        {
            var profilesForScanProject = syncProfileService.GetAll(cancellationToken)
                .Where(syncProfile => syncProfile.State == SyncProfileState.Enabled)
                .Where(syncProfile => string.Equals(WithoutTrailingSlashes(jiraCheckinsScanConfig.JiraUrl),
                    WithoutTrailingSlashes(syncProfile.JiraUrl), StringComparison.InvariantCultureIgnoreCase))
                .SelectMany(syncProfile =>
                    jiraCheckinsScanConfig.RepoConfigs, (syncProfile, repo) => new {syncProfile, repo})
                .Where(profileRepoTuple => profileRepoTuple.repo.Enabled)
                .Where(profileRepoTuple =>
                    string.Equals(WithoutTrailingSlashes(profileRepoTuple.repo.Url),
                        WithoutTrailingSlashes(profileRepoTuple.syncProfile.TfsUrl),
                        StringComparison.InvariantCultureIgnoreCase))
                .Select(profileRepoTuple => new
                    {profileRepoTuple.repo, profileRepoTuple.syncProfile, collection = GetProjectCollection(profileRepoTuple.syncProfile)})
                .Where(profileRepoAndCollection => profileRepoAndCollection.collection != null)
                .Where(profileRepoAndCollection => string.Equals(profileRepoAndCollection.repo.Collection,
                    profileRepoAndCollection.collection.Value.Value,
                    StringComparison.InvariantCultureIgnoreCase))
                .Select(profileRepoAndCollection => profileRepoAndCollection.syncProfile)
                .ToList().Distinct().ToList();

            Log.DebugFormat("There are {0} matching profiles for Jira {1}", profilesForScanProject.Count,
                jiraCheckinsScanConfig.JiraUrl);

            return profilesForScanProject;
        }

        private static string WithoutTrailingSlashes(string url)
        {
            var noTrailingSlashUrl = url.Trim();

            while (noTrailingSlashUrl.EndsWith("/"))
                noTrailingSlashUrl = noTrailingSlashUrl.Substring(0, noTrailingSlashUrl.Length - 1);

            return noTrailingSlashUrl;
        }
        
        /// <summary>
        /// Default pair (null key and value) used as the cached marker for "no collection found".
        /// </summary>
        private static readonly KeyValuePair<string, string>? EmptyCollection = new KeyValuePair<string, string>();


        /// <summary>
        /// Static, so every AssociatedCheckins instance shares these entries, keyed by profile
        /// GUID.
        /// </summary>
        private static readonly MemoryCache ThreadsafeCollectionsCache =
            new MemoryCache("AssociatedCheckins.ProjectCollectionCache");
    }
}
