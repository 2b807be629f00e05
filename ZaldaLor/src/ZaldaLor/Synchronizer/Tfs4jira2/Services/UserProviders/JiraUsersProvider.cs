/*
 * Supplies Jira user records for a synchronization profile from an in-memory cache kept per Jira
 * URL and project. Before any cache lookup, a cache that is older than ten minutes or was never
 * filled is rebuilt by paging the users endpoint up to a configurable limit, one thread at a time
 * per cache. Lookups by account id or username that miss the cache fetch that single user and add
 * it, while email lookups answer from the cache alone. On cloud profiles, page results keep only
 * records whose account type is absent or "atlassian". Query searches make one request and bypass
 * the cache.
 */
using System;
using System.Collections.Generic;
using LanguageExt;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Models;
using log4net;
using ZaldaLor.Synchronizer.Tfs4jira2.Models;
using System.Linq;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Helpers;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Utils;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.UserProviders
{
    public class JiraUsersProvider : IJiraUsersProvider
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(JiraUsersProvider));

        private const string ACCOUNT_TYPE_ATLASSIAN = "atlassian";
        /// <summary>
        /// Cache contents count as fresh while younger than this many seconds; see IsCacheUpToDate.
        /// </summary>
        private const int MAX_CACHE_AGE_IN_SECONDS = 600; // 10 minutes

        /// <summary>
        /// Page size for the full fetch. FetchUsersUpToLimit also ends paging when a page returns
        /// fewer entries than this.
        /// </summary>
        private const int USERS_PAGE_SIZE_FOR_JIRA_VERSION_BELOW_8_20_6 = 1000;
        private const int PAGE_SIZE_FOR_SEARCH_BASED_ON_QUERY = 100;

        /// <summary>
        /// Used when configuration has no value for "maxNumberOfUsersToFetchFromJira". With 1000
        /// users per page it allows 15 requests.
        /// </summary>
        private const int DEFAULT_MAX_NUMBER_OF_USERS_TO_FETCH_FROM_JIRA = 15000;

        private readonly JsonServiceWrapper jsonServiceWrapper;

        /// <summary>
        /// One cache per key from GetCacheGroupingString. This dictionary also serves as the lock
        /// guarding its own lookup and creation.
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
        /// Creates the cache dictionary and a default JSON wrapper. The other constructors chain
        /// here, so the dictionary exists on every construction path.
        /// </summary>
        public JiraUsersProvider()
        {
            this.jiraUsersCaches = new Dictionary<string, JiraUsersCache>();
            this.jsonServiceWrapper = new JsonServiceWrapper();
        }

        /// <summary>
        /// Replaces the default JSON wrapper set by the chained constructor with the one passed in.
        /// </summary>
        public JiraUsersProvider(JsonServiceWrapper jsonServiceWrapper, IConfigService configService, IAuthenticationFactory authenticationFactory) : this()
        {
            this.jsonServiceWrapper = jsonServiceWrapper;
            this.configService = configService ?? throw new ArgumentNullException(nameof(configService));
            this.authenticationFactory = authenticationFactory ?? throw new ArgumentNullException(nameof(authenticationFactory));
        }

        /// <summary>
        /// Returns what the cache holds after MakeSureCacheIsUpToDate, so a call within ten minutes
        /// of the last refresh sends no request.
        /// </summary>
        public IList<JiraUserInfo> GetUsersForProfile(SynchronizationProfile synchronizationProfile)
        {
            var jiraUsersCache = GetUsersCacheForProfile(synchronizationProfile);
            MakeSureCacheIsUpToDate(synchronizationProfile, jiraUsersCache);

            return jiraUsersCache.GetAll();
        }

        /// <summary>
        /// Sends one request for the first 100 matches of the query and filters them like a page of
        /// the full fetch. The result is neither read from nor written to the cache.
        /// </summary>
        public List<JiraUserInfo> FetchUsersMatchingQuery(SynchronizationProfile synchronizationProfile, string query)
        {
            Log.Debug($"Fetching Users for profile '{synchronizationProfile.Name}' and query {query} started");
            var startTime = DateTime.Now;
            var users = new List<JiraUserInfo>();

            string requestUrl = CreateUsersEndpointUrlWithQuery(synchronizationProfile, query);
            IAuthentication authentication = authenticationFactory.CreateAuthenticationForJira(synchronizationProfile);
            var usersJson = (JContainer) jsonServiceWrapper.GetJson(requestUrl, authentication);
            IEnumerable<JiraUserInfo> filteredUsers = FilterUsers(usersJson, synchronizationProfile);
            users.AddRange(filteredUsers);
            
            var endTime = DateTime.Now;
            Log.Debug($"Fetching Users for profile '{synchronizationProfile.Name}' and query {query} end, took: {(endTime - startTime).TotalSeconds}s");
            return users;
        }
        
        /// <summary>
        /// Pages through the project's users 1000 at a time, starting at 0, 1000, 2000 and so on.
        /// With the default limit, maxRequests is ceil(15000 / 1000) = 15, so at most 15 requests
        /// go out, and a sixteenth pass logs a warning and stops. A limit of 2500 gives ceil(2.5) =
        /// 3 requests, or up to 3000 users. Paging also stops at the first short page: 2350 users
        /// take pages of 1000, 1000 and 350.
        /// </summary>
        private List<JiraUserInfo> FetchUsersUpToLimit(SynchronizationProfile synchronizationProfile)
        {
            Log.Debug("Fetching Users for profile '" +  synchronizationProfile.Name + "' started");
            DateTime startTime = DateTime.Now;
            var users = new List<JiraUserInfo>();

            int maxNumberOfUsersToFetch = configService.Get("maxNumberOfUsersToFetchFromJira", DEFAULT_MAX_NUMBER_OF_USERS_TO_FETCH_FROM_JIRA);
            int usersPageSize = USERS_PAGE_SIZE_FOR_JIRA_VERSION_BELOW_8_20_6;
            var maxRequests = (int)Math.Ceiling((float)maxNumberOfUsersToFetch / usersPageSize);

            IAuthentication authentication = authenticationFactory.CreateAuthenticationForJira(synchronizationProfile);
            for (var requestCounter = 0; requestCounter <= maxRequests; requestCounter++)
            {
                // The loop bound lets requestCounter reach maxRequests only so this branch can
                // warn. A limit of zero makes maxRequests zero, so the warning fires before any
                // request is sent.
                if (requestCounter == maxRequests)
                {
                    Log.Warn("Max users requests limit reached. Contact https://support.example/contact with this log included.");
                    break;
                }
                string requestUrl = CreateUsersEndpointUrlWithPageLimits(synchronizationProfile, requestCounter * usersPageSize, usersPageSize);
                var usersJson = (JContainer) jsonServiceWrapper.GetJson(requestUrl, authentication);

                IEnumerable<JiraUserInfo> filteredUsers = FilterUsers(usersJson, synchronizationProfile);
                users.AddRange(filteredUsers);

                // The raw page length is compared, not the filtered count, so users dropped by the
                // cloud filter do not end paging early.
                if (usersJson.Count < usersPageSize)
                {
                    break;
                }
            }
            
            var endTime = DateTime.Now;
            Log.Debug($"Fetching Users for profile '{synchronizationProfile.Name}' end, took: {(endTime - startTime).TotalSeconds}s");
            return users;
        }

        /// <summary>
        /// Casts each element to a JObject, so the response must be an array of user objects.
        /// ShouldAddUserTo decides which of them are kept.
        /// </summary>
        private IEnumerable<JiraUserInfo> FilterUsers(JContainer users, SynchronizationProfile synchronizationProfile)
        {
            var usersToMap = new List<JiraUserInfo>();

            foreach (JToken jToken in users)
            {
                JObject userObject = (JObject) jToken;
                JiraUserInfo jiraUserInfo = JiraUserInfoFactory.FromJObject(userObject);
                    
                if (ShouldAddUserTo(jiraUserInfo, synchronizationProfile))
                {
                    usersToMap.Add(jiraUserInfo);
                }
            }

            return usersToMap;
        }
        
        /// <summary>
        /// On a cache miss the single user is fetched by account id and added to the cache. Later
        /// lookups find it until the next refresh clears the cache. The fetched user does not pass
        /// through ShouldAddUserTo.
        /// </summary>
        public Option<JiraUserInfo> GetUserForProfileByAccountId(SynchronizationProfile synchronizationProfile, string accountId)
        {
            var jiraUsersCache = GetUsersCacheForProfile(synchronizationProfile);
            MakeSureCacheIsUpToDate(synchronizationProfile, jiraUsersCache);

            return jiraUsersCache.FindByAccountId(accountId)
                .IfNone(() =>
                {
                    JiraUserInfo jiraUserInfo = FetchUserByAccountId(synchronizationProfile, accountId);
                    jiraUsersCache.AddOrUpdate(jiraUserInfo);

                    return jiraUserInfo;
                });
        }

        /// <summary>
        /// Follows the account id lookup's pattern. On cloud profiles the fallback fetch first
        /// resolves the username to an account id.
        /// </summary>
        public virtual Option<JiraUserInfo> GetUserForProfileByUsername(SynchronizationProfile synchronizationProfile, string username)
        {
            var jiraUsersCache = GetUsersCacheForProfile(synchronizationProfile);
            MakeSureCacheIsUpToDate(synchronizationProfile, jiraUsersCache);

            return jiraUsersCache.FindByUsername(username)
                .IfNone(() =>
                {
                    JiraUserInfo jiraUserInfo = FetchUserByUsername(synchronizationProfile, username);
                    jiraUsersCache.AddOrUpdate(jiraUserInfo);

                    return jiraUserInfo;
                });
        }

        /// <summary>
        /// Answers from the cache only, so an address missing from the refreshed cache gives None
        /// without a further request.
        /// </summary>
        public Option<JiraUserInfo> GetUserForProfileByEmail(SynchronizationProfile synchronizationProfile, string email)
        {
            var jiraUsersCache = GetUsersCacheForProfile(synchronizationProfile);
            MakeSureCacheIsUpToDate(synchronizationProfile, jiraUsersCache);
            return jiraUsersCache.FindByEmail(email);
        }

        /// <summary>
        /// The lock makes check-and-create a single step, so two threads asking for the same key
        /// get the same cache instance.
        /// </summary>
        private JiraUsersCache GetUsersCacheForProfile(SynchronizationProfile synchronizationProfile)
        {
            string cacheGrouping = GetCacheGroupingString(synchronizationProfile);
            lock (jiraUsersCaches)
            {
                if (!jiraUsersCaches.ContainsKey(cacheGrouping))
                {
                    jiraUsersCaches[cacheGrouping] = new JiraUsersCache();
                }

                return jiraUsersCaches[cacheGrouping];
            }
        }

        /// <summary>
        /// The trailing slash is trimmed so URLs written with and without it share a cache: "jira/"
        /// with project "ABC" and "jira" with "ABC" both give "jira|ABC".
        /// </summary>
        private string GetCacheGroupingString(SynchronizationProfile synchronizationProfile)
        {
            string jiraUrl = synchronizationProfile.JiraUrl.TrimEndingSlash();
            string jiraProject = synchronizationProfile.JiraProject;
            return jiraUrl + "|" + jiraProject;
        }

        /// <summary>
        /// The per-cache FetchingLock lets one thread refresh while the others wait; once they
        /// enter, the new timestamp makes them return at once. Users are fetched before Clear, so a
        /// failing fetch leaves the old contents and timestamp in place, and the next call tries
        /// again. LastFetchTime is set only after the cache is refilled.
        /// </summary>
        private void MakeSureCacheIsUpToDate(SynchronizationProfile synchronizationProfile, JiraUsersCache jiraUsersCache)
        {
            lock(jiraUsersCache.FetchingLock)
            {
                if (IsCacheUpToDate(jiraUsersCache))
                {
                    return;
                }

                List<JiraUserInfo> newUsers = FetchUsersUpToLimit(synchronizationProfile);
                jiraUsersCache.Clear();
                foreach (var user in newUsers)
                {
                    jiraUsersCache.AddOrUpdate(user);
                }
                jiraUsersCache.LastFetchTime = DateTime.Now;
            }
        }

        /// <summary>
        /// A cache that was never filled has no LastFetchTime and is stale. Otherwise a cache 599
        /// seconds old is fresh and one 600 seconds old is refetched, since the test is strictly
        /// less than.
        /// </summary>
        private bool IsCacheUpToDate(JiraUsersCache jiraUsersCache)
        {
            if (!jiraUsersCache.LastFetchTime.HasValue)
            {
                return false;
            }

            var lastFetchUsersAge = DateTime.Now - jiraUsersCache.LastFetchTime.Value;
            return lastFetchUsersAge.TotalSeconds < MAX_CACHE_AGE_IN_SECONDS;
        }
        
        private bool ShouldAddUserTo(JiraUserInfo jiraUserInfo, SynchronizationProfile synchronizationProfile)
        {
            if (!synchronizationProfile.JiraIsCloud)
            {
                // Always add to DC instance;
                return true;
            }
            
            // On cloud a reported account type must equal "atlassian" ignoring case, so
            // "Atlassian" is kept and any other value is dropped.
            Option<string> userAccountType = jiraUserInfo.AccountType;
            
            // Cloud
            return userAccountType.Match(
                Some: accountType => string.Equals(accountType, ACCOUNT_TYPE_ATLASSIAN, StringComparison.OrdinalIgnoreCase),
                // Some users' account type is not included in the REST response due to privacy settings.
                // For example, in Atlassian's organizations the account type is returned only for user's with verified email.
                // Not having this information does not prevent the synchronizer from working correctly, thus we can include the user.
                None: () => true
            );
        }

        /// <summary>
        /// The cloud branch resolves the username through FetchAccountIdByUsername, which throws
        /// when no entry matches, and then requests the user by account id. Other profiles request
        /// the user by username directly.
        /// </summary>
        private JiraUserInfo FetchUserByUsername(SynchronizationProfile synchronizationProfile, string username)
        {
            string requestUrl;
            if (synchronizationProfile.JiraIsCloud)
            {
                // Since JIRA Cloud 9 (VERSION https://confluence.atlassian.com/adminjiracloud/updating-the-username-of-an-atlassian-cloud-account-1094762376.html) the username is no longer used in JIRA internals; querying with username would now cause lots of exceptions.
                // https://confluence.atlassian.com/x/pCEdPw - "If the user has set their profile to private, no identifying information will be returned."
                string accountId = FetchAccountIdByUsername(synchronizationProfile, username);
                requestUrl = synchronizationProfile.JiraUrl + "/rest/api/latest/user?accountId=" + accountId;
            }
            else
            {
                requestUrl = synchronizationProfile.JiraUrl + "/rest/api/latest/user?username=" + username;
            }
            IAuthentication authentication = authenticationFactory.CreateAuthenticationForJira(synchronizationProfile);
            JToken jToken = jsonServiceWrapper.GetJson(requestUrl, authentication);

            // When the response has no "name" field, the requested username is written into it
            // before mapping, so the built record carries the name it was looked up by.
            if (jToken["name"] == null)
            {
                jToken["name"] = username;
            }

            return JiraUserInfoFactory.FromJObject((JObject) jToken);
        }

        /// <summary>
        /// The response is cast to a JObject, so it must be a single user object rather than an
        /// array.
        /// </summary>
        private JiraUserInfo FetchUserByAccountId(SynchronizationProfile synchronizationProfile, string accountId)
        {
            string requestUrl = synchronizationProfile.JiraUrl + "/rest/api/latest/user?accountId=" + accountId;
            IAuthentication authentication = authenticationFactory.CreateAuthenticationForJira(synchronizationProfile);
            var jToken = jsonServiceWrapper.GetJson(requestUrl, authentication);

            return JiraUserInfoFactory.FromJObject((JObject) jToken);
        }

        /// <summary>
        /// Scans the returned array for the first entry whose "username" equals the argument
        /// exactly and returns its "accountId", or null when that field is missing. No match throws
        /// HttpNotFoundException, which leaves GetUserForProfileByUsername without adding anything
        /// to the cache.
        /// </summary>
        private string FetchAccountIdByUsername(SynchronizationProfile synchronizationProfile, string username)
        {
            string requestUrl = synchronizationProfile.JiraUrl + "/rest/api/latest/user/bulk/migration?username=" + username;
            IAuthentication authentication = authenticationFactory.CreateAuthenticationForJira(synchronizationProfile);
            var usersJson = (JContainer)jsonServiceWrapper.GetJson(requestUrl, authentication);
            foreach (JToken user in usersJson)
            {
                if (user["username"]?.Value<string>() == username) {
                    return user["accountId"]?.Value<string>();
                }
            }

            throw new HttpNotFoundException("Could not find accountId for user named \"" + username + "\". Specified user does not exist or you do not have required permissions");
        }

        /// <summary>
        /// Fixes the start at 0 and the size at 100, so one call never sees more than the first
        /// page of matches.
        /// </summary>
        private string CreateUsersEndpointUrlWithQuery(SynchronizationProfile synchronizationProfile, string query)
        {
            var usersEndpointBuilder = new JiraUsersEndpointBuilder(configService, synchronizationProfile.JiraUrl, synchronizationProfile.JiraIsCloud);
            usersEndpointBuilder.ForProject(synchronizationProfile.JiraProject).WithUsernameQuery(query)
                .StartAt(0).MaxResults(PAGE_SIZE_FOR_SEARCH_BASED_ON_QUERY);

            return usersEndpointBuilder.Build();
        }

        /// <summary>
        /// Offsets and page size come from FetchUsersUpToLimit. The builder also receives the
        /// config service, the project and the cloud flag.
        /// </summary>
        private string CreateUsersEndpointUrlWithPageLimits(SynchronizationProfile synchronizationProfile, int startAt, int maxResults)
        {
            var usersEndpointBuilder = new JiraUsersEndpointBuilder(configService, synchronizationProfile.JiraUrl, synchronizationProfile.JiraIsCloud);
            usersEndpointBuilder.ForProject(synchronizationProfile.JiraProject)
                .StartAt(startAt)
                .MaxResults(maxResults);

            return usersEndpointBuilder.Build();
        }
    }
}
