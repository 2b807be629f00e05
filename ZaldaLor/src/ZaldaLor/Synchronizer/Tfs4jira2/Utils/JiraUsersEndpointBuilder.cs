/*
 * Fluent builder for a Jira user-search URL. A config flag picks the assignable multi-project
 * search path or the general user search path. ForProject, WithUsernameQuery, StartAt and
 * MaxResults each append a query parameter. Build joins the address and path, then adds a "_"
 * parameter holding the current tick count so each built URL differs, and returns the full string.
 */
using System;
using System.Collections.Specialized;
using System.Web;
using log4net;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Utils
{
    public class JiraUsersEndpointBuilder
    {
        private const string ONLY_ASSIGNABLES_CONFIG_KEY = "onlyAssignableUsersForJira";
        private static readonly ILog Log = LogManager.GetLogger(typeof (JiraUsersEndpointBuilder));
        private static readonly string AssignableUsersSearchEndpoint = "/rest/api/latest/user/assignable/multiProjectSearch";
        private static readonly string UsersSearchEndpoint = "/rest/api/latest/user/search";
        
        private readonly string jiraAddress;
        private readonly bool isJiraCloud;
        private readonly bool onlyAssignables;
        private readonly NameValueCollection queryParams;

        private JiraUsersEndpointBuilder(IConfigService configService)
        {
            // Defaults to true when the key is absent, so the assignable-users path is used unless
            // configuration turns it off.
            onlyAssignables = configService.Get(ONLY_ASSIGNABLES_CONFIG_KEY, true);
        }

        public JiraUsersEndpointBuilder(IConfigService configService, string jiraAddress, bool isJiraCloud) : this(configService)
        {
            this.jiraAddress = jiraAddress;
            this.isJiraCloud = isJiraCloud;
            // ParseQueryString on an empty string gives a writable collection whose ToString emits
            // URL-encoded pairs joined by "&".
            queryParams = HttpUtility.ParseQueryString(string.Empty);
        }

        public JiraUsersEndpointBuilder ForProject(string projectKey)
        {
            // Add appends rather than replaces, so calling ForProject twice keeps both values
            // under projectKeys.
            queryParams.Add("projectKeys", projectKey);
            return this;
        }

        public JiraUsersEndpointBuilder WithUsernameQuery(string query)
        {
            // Cloud instances get "query" and others get "username", each carrying the same input
            // value.
            if (isJiraCloud)
            {
                queryParams.Add("query", query);
            }
            else
            {
                queryParams.Add("username", query);
            }
            return this;
        }

        public JiraUsersEndpointBuilder StartAt(int startAt)
        {
            queryParams.Add("startAt", startAt.ToString());
            return this;
        }

        public JiraUsersEndpointBuilder MaxResults(int maxResults)
        {
            queryParams.Add("maxResults", maxResults.ToString());
            return this;
        }

        public string Build()
        {
            var endpoint = onlyAssignables ? AssignableUsersSearchEndpoint : UsersSearchEndpoint;
            Log.Debug("Using " + (onlyAssignables ? "assignable" : "all") + " users endpoint");
            // jiraAddress is concatenated as given, so a trailing slash in it leaves a double
            // slash before "rest".
            var uri = new UriBuilder($"{jiraAddress}{endpoint}");
            // This adds to the shared collection, so calling Build twice on one builder adds a
            // second "_" entry.
            queryParams.Add("_", DateTime.Now.Ticks.ToString());
            uri.Query = queryParams.ToString();
            return uri.ToString();
        }
    }
}
