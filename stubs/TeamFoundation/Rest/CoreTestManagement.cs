// Stands in for Microsoft.TeamFoundation.Core.WebApi and Microsoft.TeamFoundation.TestManagement.WebApi (client
// library not served here): projects, project collections and deletion of test cases and plans.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using Newtonsoft.Json.Linq;

namespace Microsoft.TeamFoundation.Core.WebApi
{
    public enum ProjectState
    {
        Deleting = 2,
        New = 0,
        WellFormed = 1,
        CreatePending = 3,
        All = -1,
        Unchanged = -2,
        Deleted = 4,
    }

    /// <summary>
    /// This stub has fewer members than the client library's TeamProjectReference, which also
    /// carries fields such as abbreviation, revision, visibility and last update time.
    /// </summary>
    public class TeamProjectReference
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string Url { get; set; }

        public ProjectState State { get; set; }
    }

    /// <summary>
    /// Empty here, whereas the client library's TeamProject adds members such as its capabilities
    /// and default team.
    /// </summary>
    public class TeamProject : TeamProjectReference
    {
    }

    public class TeamProjectCollectionReference
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Url { get; set; }
    }

    /// <summary>Projects of the collection: GET {collection}/_apis/projects, paged by the x-ms-continuationtoken header.</summary>
    public class ProjectHttpClient : VssHttpClientBase
    {
        public ProjectHttpClient(Uri baseUrl, VssCredentials credentials) : base(baseUrl, credentials)
        {
        }

        public ProjectHttpClient(Uri baseUrl, VssCredentials credentials, params DelegatingHandler[] handlers) : base(baseUrl, credentials, handlers)
        {
        }

        public ProjectHttpClient(Uri baseUrl, VssCredentials credentials, VssHttpRequestSettings settings) : base(baseUrl, credentials, settings)
        {
        }

        public ProjectHttpClient(Uri baseUrl, VssCredentials credentials, VssHttpRequestSettings settings, params DelegatingHandler[] handlers) : base(baseUrl, credentials, settings, handlers)
        {
        }

        public ProjectHttpClient(Uri baseUrl, HttpMessageHandler pipeline, bool disposeHandler) : base(baseUrl, pipeline, disposeHandler)
        {
        }

        /// <summary>
        /// userState and getDefaultTeamImageUrl are ignored here, whereas the client library sends
        /// getDefaultTeamImageUrl to the server as a query parameter.
        /// </summary>
        public async Task<IPagedList<TeamProjectReference>> GetProjects(ProjectState? stateFilter = null, int? top = null, int? skip = null, object userState = null, string continuationToken = null, bool? getDefaultTeamImageUrl = null)
        {
            var query = new List<KeyValuePair<string, string>>
            {
                Q("stateFilter", stateFilter?.ToString()),
                Q("$top", top),
                Q("$skip", skip),
                Q("continuationToken", continuationToken),
                Q("api-version", "7.1"),
            };
            using (var response = await SendRawAsync(HttpMethod.Get, "_apis/projects", query, null, CancellationToken.None).ConfigureAwait(false))
            {
                var body = await ReadAsync<JObject>(response).ConfigureAwait(false);
                var projects = body?["value"]?.ToObject<List<TeamProjectReference>>() ?? new List<TeamProjectReference>();
                var next = response.Headers.TryGetValues("x-ms-continuationtoken", out var values) ? values.FirstOrDefault() : null;
                return new PagedList<TeamProjectReference>(projects, next);
            }
        }
    }

    /// <summary>Project collections of the server: GET _apis/projectCollections.</summary>
    public class ProjectCollectionHttpClient : VssHttpClientBase
    {
        public ProjectCollectionHttpClient(Uri baseUrl, VssCredentials credentials) : base(baseUrl, credentials)
        {
        }

        public ProjectCollectionHttpClient(Uri baseUrl, VssCredentials credentials, params DelegatingHandler[] handlers) : base(baseUrl, credentials, handlers)
        {
        }

        public ProjectCollectionHttpClient(Uri baseUrl, VssCredentials credentials, VssHttpRequestSettings settings) : base(baseUrl, credentials, settings)
        {
        }

        public ProjectCollectionHttpClient(Uri baseUrl, VssCredentials credentials, VssHttpRequestSettings settings, params DelegatingHandler[] handlers) : base(baseUrl, credentials, settings, handlers)
        {
        }

        public ProjectCollectionHttpClient(Uri baseUrl, HttpMessageHandler pipeline, bool disposeHandler) : base(baseUrl, pipeline, disposeHandler)
        {
        }

        public async Task<IEnumerable<TeamProjectCollectionReference>> GetProjectCollections(int? top = null, int? skip = null, object userState = null)
        {
            return await SendForListAsync<TeamProjectCollectionReference>(HttpMethod.Get, "_apis/projectCollections",
                new[] { Q("$top", top), Q("$skip", skip), Q("api-version", "7.1") }, null, CancellationToken.None).ConfigureAwait(false);
        }
    }
}

namespace Microsoft.TeamFoundation.TestManagement.WebApi
{
    /// <summary>Deletes test cases and test plans (and the work items behind them) of a project.</summary>
    public class TestManagementHttpClient : VssHttpClientBase
    {
        /// <summary>
        /// Only this constructor exists here, whereas the client library's TestManagementHttpClient
        /// also offers the settings, handler and pipeline constructors that the project clients
        /// above have.
        /// </summary>
        public TestManagementHttpClient(Uri baseUrl, VssCredentials credentials) : base(baseUrl, credentials)
        {
        }

        public async Task DeleteTestCaseAsync(string project, int testCaseId, object userState = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            await SendAsync<JToken>(HttpMethod.Delete, Escape(project) + "/_apis/test/testcases/" + testCaseId, new[] { Q("api-version", "7.1-preview.1") }, null, cancellationToken).ConfigureAwait(false);
        }

        public async Task DeleteTestPlanAsync(string project, int planId, object userState = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            await SendAsync<JToken>(HttpMethod.Delete, Escape(project) + "/_apis/test/plans/" + planId, new[] { Q("api-version", "7.1") }, null, cancellationToken).ConfigureAwait(false);
        }
    }
}
