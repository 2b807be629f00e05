/*
 * Supplies Jira users for a synchronization profile from one in-memory cache per Jira URL and
 * project pair, shared by all profiles with the same pair. Every public lookup first gets that
 * cache, then, under the cache's fetching lock, refills it when it is empty or ten minutes old by
 * paging through the assignable-users endpoint. A lookup by account id or username that misses the
 * cache fetches that single user from Jira and adds it; a lookup by email only searches the cache.
 * Cloud and server Jira differ in endpoints, in how a username is resolved, and in which account
 * types are kept.
 */
using System;
using System.Collections.Generic;
using LanguageExt;
using log4net;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Helpers;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Models;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services
{
    public class JiraUsersProvider
    {
        private const string ACCOUNT_TYPE_ATLASSIAN = "atlassian";

        /// <summary>
        /// A cache fetched fewer than 600 seconds ago is reused; an older one is refilled.
        /// </summary>
        private const int MAX_CACHE_AGE_IN_SECONDS = 600;
        /// <summary>
        /// This is the page size of each assignable-users request; a shorter page ends the paging.
        /// </summary>
        private const int MAX_NUMBER_OF_USERS_JIRA_CAN_RETURN_AT_ONCE = 1000;
        /// <summary>
        /// Used when the config has no maxNumberOfUsersToFetchFromJira; with 15000, paging stops
        /// after 15 pages.
        /// </summary>
        private const int DEFAULT_MAX_NUMBER_OF_USERS_TO_FETCH_FROM_JIRA = 15000;
        private readonly JsonServiceWrapper jsonServiceWrapper;

        /// <summary>
        /// Keyed by the string from GetCacheGroupingString; entries are created on first use and
        /// nothing here removes them.
        /// </summary>
        private readonly Dictionary<string, JiraUsersCache> jiraUsersCaches;
        private readonly IAuthenticationFactory authenticationFactory;
        private readonly IConfigService configService;

        public JiraUsersProvider(IConfigService configService, IAuthenticationFactory authenticationFactory) : this()
        {
            this.configService = configService ?? throw new ArgumentNullException(nameof(configService));
            this.authenticationFactory = authenticationFactory ?? throw new ArgumentNullException(nameof(authenticationFactory));
        }

        /// <summary>
        /// Creates the cache map and a default JsonServiceWrapper; the other constructors chain
        /// here before they set their dependencies.
        /// </summary>
        public JiraUsersProvider()
        {
            jiraUsersCaches = new Dictionary<string, JiraUsersCache>();
            jsonServiceWrapper = new JsonServiceWrapper();
        }

        public JiraUsersProvider(JsonServiceWrapper jsonServiceWrapper, IConfigService configService, IAuthenticationFactory authenticationFactory) : this()
        {
            // Replaces the default wrapper that the chained constructor created.
            this.jsonServiceWrapper = jsonServiceWrapper;
            this.configService = configService ?? throw new ArgumentNullException(nameof(configService));
            this.authenticationFactory = authenticationFactory ?? throw new ArgumentNullException(nameof(authenticationFactory));
        }

        #region Public Methods
        public IList<JiraUserInfo> GetUsersForProfile(SynchronizationProfile synchronizationProfile)
        {
            var jiraUsersCache = GetUsersCacheForProfile(synchronizationProfile);
            MakeSureCacheIsUpToDate(synchronizationProfile, jiraUsersCache);
            return jiraUsersCache.GetAll();
        }

        public Option<JiraUserInfo> GetUserForProfileByAccountId(SynchronizationProfile synchronizationProfile, string accountId)
        {
            var jiraUsersCache = GetUsersCacheForProfile(synchronizationProfile);
            MakeSureCacheIsUpToDate(synchronizationProfile, jiraUsersCache);

            // On a miss the user is fetched directly and added, so a later lookup for the same id
            // is served from the cache until the next full refresh clears it.
            return jiraUsersCache.FindByAccountId(accountId)
                .IfNone(() =>
                {
                    var jiraUserInfo = FetchUserByAccountId(synchronizationProfile, accountId);
                    jiraUsersCache.AddOrUpdate(jiraUserInfo);
                    return jiraUserInfo;
                });
        }

        public virtual Option<JiraUserInfo> GetUserForProfileByUsername(SynchronizationProfile synchronizationProfile, string username)
        {
            var jiraUsersCache = GetUsersCacheForProfile(synchronizationProfile);
            MakeSureCacheIsUpToDate(synchronizationProfile, jiraUsersCache);

            return jiraUsersCache.FindByUsername(username)
                .IfNone(() =>
                {
                    var jiraUserInfo = FetchUserByUsername(synchronizationProfile, username);
                    jiraUsersCache.AddOrUpdate(jiraUserInfo);
                    return jiraUserInfo;
                });
        }

        public Option<JiraUserInfo> GetUserForProfileByEmail(SynchronizationProfile synchronizationProfile, string email)
        {
            var jiraUsersCache = GetUsersCacheForProfile(synchronizationProfile);
            MakeSureCacheIsUpToDate(synchronizationProfile, jiraUsersCache);
            // Unlike the id and username lookups, a miss here returns None without asking Jira.
            return jiraUsersCache.FindByEmail(email);
        }

        #endregion

        #region Cache
        private JiraUsersCache GetUsersCacheForProfile(SynchronizationProfile synchronizationProfile)
        {
            var cacheGrouping = GetCacheGroupingString(synchronizationProfile);

            // The check and the insert on this dictionary happen under a lock on the map.
            lock (jiraUsersCaches)
            {
                // Because this runs under the lock, two threads asking for the same key get the
                // same cache instance.
                if (!jiraUsersCaches.ContainsKey(cacheGrouping))
                    jiraUsersCaches[cacheGrouping] = new JiraUsersCache();

                return jiraUsersCaches[cacheGrouping];
            }
        }

        private string GetCacheGroupingString(SynchronizationProfile synchronizationProfile)
        {
            // Profiles whose Jira URL, after TrimEndingSlash, and whose project are the same share
            // one cache.
            return synchronizationProfile.JiraUrl.TrimEndingSlash() + "|" + synchronizationProfile.JiraProject;
        }

        private void MakeSureCacheIsUpToDate(SynchronizationProfile synchronizationProfile, JiraUsersCache jiraUsersCache)
        {
            // The per-cache lock makes concurrent callers wait for one refresh rather than each
            // fetching; the freshness check runs inside the lock, so threads that waited find the
            // cache fresh and return.
            lock (jiraUsersCache.FetchingLock)
            {
                if (IsCacheUpToDate(jiraUsersCache))
                    return;

                var users = FetchAssignableUsers(synchronizationProfile);
                // Clearing happens only after the fetch returned; if FetchAssignableUsers throws,
                // the old entries and LastFetchTime stay, and the next call tries again.
                jiraUsersCache.Clear();
                foreach (var user in users)
                {
                    jiraUsersCache.AddOrUpdate(user);
                }

                jiraUsersCache.LastFetchTime = DateTime.Now;
            }
        }

        private bool IsCacheUpToDate(JiraUsersCache jiraUsersCache)
        {
            if (!jiraUsersCache.LastFetchTime.HasValue)
                return false;

            // For example, a cache fetched 599 seconds ago counts as fresh; at 600 seconds it is
            // stale and is refetched.
            return (DateTime.Now - jiraUsersCache.LastFetchTime.Value).TotalSeconds < MAX_CACHE_AGE_IN_SECONDS;
        }

        #endregion

        private List<JiraUserInfo> FetchAssignableUsers(SynchronizationProfile synchronizationProfile)
        {
            Log.Debug("Fetching AssignableUsers for profile '" + synchronizationProfile.Name + "' started");
            var timeBeforeFetching = DateTime.Now;

            var assignableUsers = new List<JiraUserInfo>();
            var maxNumberOfUsersToFetchFromJira = configService.Get("maxNumberOfUsersToFetchFromJira", DEFAULT_MAX_NUMBER_OF_USERS_TO_FETCH_FROM_JIRA);
            // The page limit is the configured maximum divided by 1000, rounded up; for example,
            // 15000 gives 15 and 2500 gives 3.
            var maxUsersRequestLimit = (int)Math.Ceiling((float)maxNumberOfUsersToFetchFromJira / MAX_NUMBER_OF_USERS_JIRA_CAN_RETURN_AT_ONCE);
            // The loop runs one step past the page limit so that reaching the limit logs a warning
            // instead of ending silently. Pages 0 to limit-1 are requested with startAt 0, 1000,
            // 2000 and so on.
            for (var i = 0; i <= maxUsersRequestLimit; i++)
            {
                if (i == maxUsersRequestLimit)
                {
                    Log.Warn("Max assignable users requests limit reached. Contact support@vendor.example with this log included.");
                    break;
                }

                var endpointUrl = GetAssignableUsersEndpointUrl(synchronizationProfile, i * MAX_NUMBER_OF_USERS_JIRA_CAN_RETURN_AT_ONCE);
                var authentication = authenticationFactory.CreateAuthenticationForJira(synchronizationProfile);
                var usersJson = (JContainer)jsonServiceWrapper.GetJson(endpointUrl, authentication);

                foreach (var userJson in usersJson)
                {
                    var jiraUserInfo = JiraUserInfoFactory.FromJObject((JObject)userJson);

                    if (ShouldAddUserToAssignables(jiraUserInfo, synchronizationProfile))
                        assignableUsers.Add(jiraUserInfo);
                }

                // A page with fewer than 1000 entries is the last one: with 2500 users the pages
                // hold 1000, 1000 and 500, and the third ends the loop. The count is taken over
                // raw entries, before filtering.
                if (usersJson.Count < MAX_NUMBER_OF_USERS_JIRA_CAN_RETURN_AT_ONCE)
                    break;
            }

            var timeAfterFetching = DateTime.Now;
            Log.Debug(
                $"Fetching AssignableUsers for profile '{synchronizationProfile.Name}' end, took: {(timeAfterFetching - timeBeforeFetching).TotalSeconds}s");

            return assignableUsers;
        }

        private bool ShouldAddUserToAssignables(JiraUserInfo jiraUserInfo, SynchronizationProfile synchronizationProfile)
        {
            // Jira cloud assignable users endpoint return both customers and atlassian(real) users, thus we need to filter out all other account types
            if (!synchronizationProfile.JiraIsCloud)
                return true;

            // On cloud, only accounts whose type equals "atlassian", ignoring case, are kept; a
            // user with no account type is kept as well.
            return jiraUserInfo.AccountType.Match(accountType => string.Equals(accountType, ACCOUNT_TYPE_ATLASSIAN, StringComparison.OrdinalIgnoreCase), () => true);
        }

        private JiraUserInfo FetchUserByUsername(SynchronizationProfile synchronizationProfile, string username)
        {
            string endpointUrl;
            if (synchronizationProfile.JiraIsCloud)
            {
                // On cloud the user endpoint is queried by accountId, so the username is resolved
                // to an account id first; this throws HttpNotFoundException when no match is
                // found.
                var accountId = FetchAccountIdByUsername(synchronizationProfile, username);
                endpointUrl = synchronizationProfile.JiraUrl + "/rest/api/latest/user?accountId=" + accountId;
            }
            else
            {
                endpointUrl = synchronizationProfile.JiraUrl + "/rest/api/latest/user?username=" + username;
            }

            var authentication = authenticationFactory.CreateAuthenticationForJira(synchronizationProfile);
            var userJson = jsonServiceWrapper.GetJson(endpointUrl, authentication);

            // For Jira cloud we can't set username property with string.Empty(JSON parsing error when updating new user)
            if (userJson["name"] == null)
                userJson["name"] = username;

            return JiraUserInfoFactory.FromJObject((JObject)userJson);
        }

        private JiraUserInfo FetchUserByAccountId(SynchronizationProfile synchronizationProfile, string accountId)
        {
            var endpointUrl = synchronizationProfile.JiraUrl + "/rest/api/latest/user?accountId=" + accountId;

            var authentication = authenticationFactory.CreateAuthenticationForJira(synchronizationProfile);
            var userJson = jsonServiceWrapper.GetJson(endpointUrl, authentication);
            return JiraUserInfoFactory.FromJObject((JObject)userJson);
        }

        private string FetchAccountIdByUsername(SynchronizationProfile synchronizationProfile, string username)
        {
            var endpointUrl = synchronizationProfile.JiraUrl + "/rest/api/latest/user/bulk/migration?username=" + username;
            var authentication = authenticationFactory.CreateAuthenticationForJira(synchronizationProfile);
            foreach (var response in (JContainer) jsonServiceWrapper.GetJson(endpointUrl, authentication))
            {
                // The match is exact and case-sensitive, and the first matching entry wins; its
                // accountId comes back null if that field is missing.
                if (string.Equals(response["username"]?.Value<string>(), username))
                {
                    return response["accountId"]?.Value<string>();
                }
            }

            // Reached when no entry has that username, including when the response is empty.
            throw new HttpNotFoundException($"Could not find accountId for user named \"{username}\". Specified user does not exist or you do not have required permissions");
        }

        private string GetAssignableUsersEndpointUrl(SynchronizationProfile synchronizationProfile, int startAt)
        {
            // Cloud uses the users search endpoint with the project inside the query parameter;
            // server uses the assignable search endpoint. Both add the current ticks as "_", so
            // every request URL differs.
            if (synchronizationProfile.JiraIsCloud)
                return
                    synchronizationProfile.JiraUrl + "/rest/api/latest/users/search?query=project=" + synchronizationProfile.JiraProject +
                    $"&maxResults={MAX_NUMBER_OF_USERS_JIRA_CAN_RETURN_AT_ONCE}" +
                    $"&startAt={startAt}&_={DateTime.Now.Ticks}";

            return
                synchronizationProfile.JiraUrl + "/rest/api/latest/user/assignable/search?project=" + synchronizationProfile.JiraProject +
                $"&maxResults={MAX_NUMBER_OF_USERS_JIRA_CAN_RETURN_AT_ONCE}" +
                $"&startAt={startAt}&_={DateTime.Now.Ticks}";
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(JiraUsersProvider));
    }
}
