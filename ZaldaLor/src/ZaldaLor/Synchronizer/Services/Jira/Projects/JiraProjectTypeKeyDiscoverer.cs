using System;
using ZaldaLor.Synchronizer.Common.Cache;
using ZaldaLor.Synchronizer.Common.Hash;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Services.Selectors;
using JiraProjectTypeKey = ZaldaLor.Synchronizer.Utils.Jira.JiraProjectTypeKey;

namespace ZaldaLor.Synchronizer.Services.Jira.Projects
{
    /// <summary>
    /// Resolves a project's type key through the selector and keeps it for 15 minutes, keyed by a
    /// hash of the profile's JiraProject.
    /// </summary>
    public class JiraProjectTypeKeyDiscoverer : IJiraProjectTypeKeyDiscoverer
    {
        private static readonly TimeSpan MemoryCacheLifetime = TimeSpan.FromSeconds(900);
        private readonly IProjectsSelectorFactory projectsSelectorFactory;
        private readonly IMemoryCache<string, JiraProject> projectsKeyTypeCache;
        private readonly IHashService hashService;

        public JiraProjectTypeKeyDiscoverer(IProjectsSelectorFactory projectsSelectorFactory,
            IMemoryCacheFactory memoryCacheFactory, IHashService hashService)
        {
            this.projectsSelectorFactory = projectsSelectorFactory;
            this.hashService = hashService;
            projectsKeyTypeCache = projectsKeyTypeCache =
                memoryCacheFactory.CreateLazyMemoryCache<string, JiraProject>(MemoryCacheLifetime);
        }

        public JiraProjectTypeKey DiscoverProjectType(SynchronizationProfile syncProfile)
        {
            ///Synchronization profile can't be hashed because it has wrong nested properties in it and can cause stack overflow.
            ///Hash of JiraProject cannot be computed because ISharedTagConfiguration cannot be computed.
            ///Also Synchronization profile is kinda to huge to hash it every time so we created JiraProject which has only the parts we need to cache.
            var jiraProject = (JiraProject) syncProfile.JiraProject;
            // Two profiles with equal JiraProject contents share one cache entry and one selector
            // call.
            var cacheKey = hashService.CalculateHash(jiraProject);

            if (projectsKeyTypeCache.TryGetValue(cacheKey, out JiraProject cachedJiraProject))
            {
                return cachedJiraProject.JiraProjectTypeKey;
            }

            // The discovered key is stored on the profile's own JiraProject instance, which then
            // becomes the cached value.
            jiraProject.JiraProjectTypeKey =
                projectsSelectorFactory.CreateJiraProjectTypeKeySelector(syncProfile).Select();
            projectsKeyTypeCache.StoreInCache(cacheKey, jiraProject);
            return jiraProject.JiraProjectTypeKey;
        }
    }
}
