/*
 * Decides whether a Jira next-gen issue is an epic by checking its issue-type id against the types
 * at level 1 of its project's hierarchy. The set of level-1 type ids is cached per Jira URL and
 * project, for ten minutes unless the constructor gets another lifetime. A missing or stale entry
 * triggers a fetch through the hierarchy client and replaces the entry, while a fresh one answers
 * without awaiting. Profiles of any other project type are rejected with an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Utils;
using ZaldaLor.Synchronizer.Utils.Jira;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira.Hierarchy
{
    public class JiraNextGenHierarchyService : IJiraNextGenHierarchyService
    {
        private readonly IJiraNextGenHierarchyClient jiraNextGenHierarchyClient;

        private readonly TimeSpan hierarchyCacheTime = TimeSpan.FromMinutes(10);
        private readonly IDictionary<string, CachedObject<HashSet<string>>> hierarchyPerProjectCache =
            new Dictionary<string, CachedObject<HashSet<string>>>();

        public JiraNextGenHierarchyService(IJiraNextGenHierarchyClient jiraNextGenHierarchyClient, TimeSpan? defaultHierarchyCacheTime = null)
        {
            if (defaultHierarchyCacheTime != null)
            {
                hierarchyCacheTime = (TimeSpan)defaultHierarchyCacheTime;
            }

            this.jiraNextGenHierarchyClient =
                jiraNextGenHierarchyClient ?? throw new ArgumentNullException(nameof(jiraNextGenHierarchyClient));
        }

        public Task<bool> IsIssueAnEpicAsync(SynchronizationProfile synchronizationProfile, JToken issue)
        {
            if (synchronizationProfile.JiraProjectType != JiraProjectType.NextGen)
            {
                throw new InvalidOperationException(
                    $"This service should not be called for not next gen project type: '{synchronizationProfile.JiraProjectType}'");
            }

            string cacheKey = CreateCacheKey(synchronizationProfile);
            // Example: with the default lifetime ShouldBeRecached gets 600 seconds; any fractional
            // seconds of a custom lifetime are dropped by the cast.
            if (!hierarchyPerProjectCache.TryGetValue(cacheKey, out var hierarchyCache)
            || hierarchyCache.ShouldBeRecached((int)hierarchyCacheTime.TotalSeconds))
            {
                // On a fresh entry the method skips this path and returns an already completed
                // task below.
                return IsIssueAnEpicAsyncInternal(synchronizationProfile, issue, cacheKey);
            }

            return Task.FromResult(CheckIfIssueIsEpicInHierarchy(issue, hierarchyCache.Value));
        }

        private static string CreateCacheKey(SynchronizationProfile synchronizationProfile)
        {
            // Joins URL and project with no separator; calls for the same profile share one cache
            // entry.
            return synchronizationProfile.JiraUrl + synchronizationProfile.JiraProject;
        }

        private async Task<bool> IsIssueAnEpicAsyncInternal(
            SynchronizationProfile synchronizationProfile, JToken issue, string cacheKey)
        {
            var epicIssueIds = await GetHierarchyAndStoreInCache(synchronizationProfile, cacheKey).ConfigureAwait(false);
            return CheckIfIssueIsEpicInHierarchy(issue, epicIssueIds);
        }

        private async Task<ICollection<string>> GetHierarchyAndStoreInCache(
            SynchronizationProfile synchronizationProfile, string cacheKey)
        {
            // First throws InvalidOperationException when the hierarchy has no level-1 entry, and
            // nothing is cached then.
            var levelOneDto = (await jiraNextGenHierarchyClient.GetProjectHierarchyAsync(synchronizationProfile).ConfigureAwait(false))["hierarchy"]
                .First(levels => levels["level"].Value<int>() == 1);
            var epicIssueIds = new HashSet<string>(levelOneDto["issueTypes"].Select(issueType => issueType["id"].Value<string>()).ToList());
            // Replaces any stale entry for the key with the newly fetched set.
            hierarchyPerProjectCache[cacheKey] = new CachedObject<HashSet<string>>(epicIssueIds);

            return epicIssueIds;
        }

        private static bool CheckIfIssueIsEpicInHierarchy(JToken issue, ICollection<string> epicIssueIds)
        {
            // Fails with an exception if the issue JSON lacks fields.issuetype.id.
            string issueId = issue["fields"]["issuetype"]["id"].Value<string>();

            return epicIssueIds.Contains(issueId);
        }
    }
}
