/*
 * Fetches a Jira project's issue-type hierarchy in two REST calls. The first looks up the project
 * by the profile's project key to get its numeric id, and the second uses that id to request the
 * hierarchy. Each call builds its own authentication and HTTP client from the profile's Jira
 * credentials and URL, throws on a non-success status, and parses the body as JSON.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Domain;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira.Hierarchy
{
    public class JiraNextGenHierarchyClient : IJiraNextGenHierarchyClient
    {
        private readonly IAuthenticationFactory authenticationFactory;
        private readonly IHttpClientFactory httpClientFactory;

        public JiraNextGenHierarchyClient(IAuthenticationFactory authenticationFactory, IHttpClientFactory httpClientFactory)
        {
            this.authenticationFactory =
                authenticationFactory ?? throw new ArgumentNullException(nameof(authenticationFactory));
            this.httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        }

        public async Task<JContainer> GetProjectHierarchyAsync(SynchronizationProfile syncProfile)
        {
            // The hierarchy endpoint takes the numeric id, so the key lookup has to finish first.
            int projectId = await GetProjectIdAsync(syncProfile).ConfigureAwait(false);
            return await GetHierarchyAsync(syncProfile, projectId).ConfigureAwait(false);
        }

        private async Task<int> GetProjectIdAsync(SynchronizationProfile syncProfile)
        {
            IAuthentication authentication =
                authenticationFactory.Create(syncProfile.JiraUser, syncProfile.JiraPassword, null);
            HttpResponseMessage response = await httpClientFactory
                .Create(syncProfile.JiraUrl, authentication)
                .GetAsync($"/rest/api/latest/project/{syncProfile.JiraProject}")
                .ConfigureAwait(false);
            // Throws HttpRequestException on a non-success status, so an error response body is
            // never parsed.
            response.EnsureSuccessStatusCode();

            string responseString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var jsonResponse = JsonConvert.DeserializeObject<JContainer>(responseString);

            return jsonResponse["id"].Value<int>();
        }

        private async Task<JContainer> GetHierarchyAsync(SynchronizationProfile syncProfile, int projectId)
        {
            IAuthentication authentication =
                authenticationFactory.Create(syncProfile.JiraUser, syncProfile.JiraPassword, null);
            HttpResponseMessage response = await httpClientFactory
                .Create(syncProfile.JiraUrl, authentication)
                .GetAsync($"/rest/api/latest/project/{projectId}/hierarchy")
                .ConfigureAwait(false);
            // Same status check as the project lookup; an error from either call reaches the
            // caller as an exception.
            response.EnsureSuccessStatusCode();

            string responseString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<JContainer>(responseString);
        }
    }
}
