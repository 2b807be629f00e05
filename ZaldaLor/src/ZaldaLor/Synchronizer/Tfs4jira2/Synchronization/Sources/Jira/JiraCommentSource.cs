/*
 * Loads a Jira issue's comments as JSON tokens, capped at 1000. Server issues already carry their
 * comments, so those are read from the model and truncated. Other issues are fetched page by page
 * from the Cloud REST comment endpoint, using Basic authentication built from the profile's user
 * and password.
 */
using Newtonsoft.Json.Linq;
using log4net;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services.Selectors;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira
{

    public class JiraCommentSource : IJiraCommentSource
    {
        private const int COMMENTS_COUNT_LIMIT = 1000;
        /// <summary>
        /// This is the largest maxResults requested per Cloud call. Together with the ten-page
        /// limit, it also allows at most 1000 comments.
        /// </summary>
        private const int JIRA_CLOUD_PAGE_SIZE = 100;

        private static readonly ILog Log = LogManager.GetLogger(typeof(JiraCommentSource));
    
        private const string API_PREFIX = "/rest/api/2/issue/";
        
        private readonly IHttpClientFactory httpClientFactory;


        public JiraCommentSource(IHttpClientFactory httpClientFactory)
        {
            this.httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        }

        public Task<List<JToken>> GetJiraComments(IJiraIssue jiraIssue, SynchronizationContext context)
        {
            if (jiraIssue is ServerIssue serverIssue)
            {
                // The server path does no I/O, so its list is wrapped in an already completed
                // task.
                return Task.FromResult(GetCommentsFromJiraServer(serverIssue));
            }

            return GetCommentsFromJiraCloud(jiraIssue, context);
        }

        private List<JToken> GetCommentsFromJiraServer(ServerIssue jiraIssue)
        {
            var allComments = jiraIssue.GetCommentsAsJToken().ToList();

            Log.DebugFormat("Jira issue {0} has {1} comment(s)", jiraIssue.Key, allComments.Count);

            if (allComments.Count > COMMENTS_COUNT_LIMIT)
            {
                Log.WarnFormat("Jira issue {0} has over {1} comments. Only the first {1} comments will be synchronized.",
                    jiraIssue.Key,
                    COMMENTS_COUNT_LIMIT);

                allComments = allComments.Take(COMMENTS_COUNT_LIMIT).ToList();
            }

            return allComments;
        }

        private async Task<List<JToken>> GetCommentsFromJiraCloud(IJiraIssue jiraIssue, SynchronizationContext context)
        {
            var syncProfile = context.SynchronizationProfile;
            var getCommentsUri = new Uri(syncProfile.JiraUrl + API_PREFIX + jiraIssue.Key + "/comment");
            var auth = ZaldaLor.Synchronizer.Client.BasicAuth.Create(syncProfile.JiraUser, syncProfile.JiraPassword);
            // Each page request below passes only a query string, relying on the client created
            // for the issue's comment URI.
            var httpClient = httpClientFactory.Create(getCommentsUri, auth);
    
            var allComments = new List<JToken>();
    
            Log.DebugFormat("Getting comments for Jira issue {0}", jiraIssue.Key);

            var startAt = 0;
            // Starts at int.MaxValue so the first page is always requested. After that, it holds
            // the total reported by Jira.
            var totalComments = int.MaxValue;
            var pagesFetched = 0;

            // The loop stops when startAt reaches the total, when 1000 comments are held, or when
            // ten pages have been fetched. For example, a total of 250 takes pages of 100, 100 and
            // 50 at startAt 0, 100 and 200, and then startAt 250 ends the loop.
            while (startAt < totalComments && allComments.Count < COMMENTS_COUNT_LIMIT && pagesFetched < 10)
            {
                var remainingComments = COMMENTS_COUNT_LIMIT - allComments.Count;
                // Shrinks the last page so the cap is not overshot; for example, holding 950
                // comments gives a page size of 50.
                var pageSize = Math.Min(JIRA_CLOUD_PAGE_SIZE, remainingComments);

                var response = await httpClient
                    .GetAsync($"?maxResults={pageSize}&startAt={startAt}")
                    .ConfigureAwait(false);

                // A non-success status throws HttpRequestException, which ends the whole fetch.
                response.EnsureSuccessStatusCode();

                var json = (JToken)await new JsonHttpResponse(response.StatusCode, response.Content)
                    .ContentAsJson()
                    .ConfigureAwait(false);

                // A missing total becomes 0, which ends the loop after this page.
                totalComments = json["total"]?.Value<int>() ?? 0;
                var comments = json["comments"]?.ToList() ?? new List<JToken>();
        
                allComments.AddRange(comments);
                startAt += comments.Count;
                pagesFetched++;
        
                Log.DebugFormat("Fetched page {0}: Got {1} comments for Jira issue {2}. Total comments fetched: {3}, Total to fetch: {4}",
                    pagesFetched, comments.Count, jiraIssue.Key, allComments.Count, totalComments);
        
                // An empty page ends the loop even when the reported total has not been reached,
                // so a stale total cannot keep the loop running forever.
                if (comments.Count == 0)
                {
                    break;
                }
            }
            
            if (allComments.Count >= COMMENTS_COUNT_LIMIT || pagesFetched >= 10)
            {
                Log.WarnFormat("Jira issue {0} has over {1} comments. Only {1} oldest comments will be synchronized.",
                    jiraIssue.Key, COMMENTS_COUNT_LIMIT);
            }


            foreach (var comment in allComments) 
            {
                // Copies the created value as-is into createdDateTimeIso on each comment token,
                // changing the tokens in place.
                comment["createdDateTimeIso"] = comment["created"];
            }
            
            return allComments;
        }
    }
}
