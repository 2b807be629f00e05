// Stands in for Microsoft.VisualStudio.Services.Graph.Client and Microsoft.VisualStudio.Services.Identity (client
// library not served here): the graph users list and the identity the server reports for the connection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using Newtonsoft.Json.Linq;

namespace Microsoft.VisualStudio.Services.Graph.Client
{
    public class GraphSubjectBase
    {
        /// <summary>
        /// This is a plain string here, whereas the client library types the descriptor as a
        /// SubjectDescriptor.
        /// </summary>
        public string Descriptor { get; set; }

        public string DisplayName { get; set; }

        public string Url { get; set; }
    }

    public class GraphSubject : GraphSubjectBase
    {
        public string Origin { get; set; }

        public string OriginId { get; set; }

        public string SubjectKind { get; set; }
    }

    public class GraphMember : GraphSubject
    {
        public string Domain { get; set; }

        public string MailAddress { get; set; }

        public string PrincipalName { get; set; }
    }

    /// <summary>
    /// Empty here, whereas the client library's GraphUser adds members such as the directory alias
    /// and meta type.
    /// </summary>
    public class GraphUser : GraphMember
    {
    }

    public class PagedGraphUsers
    {
        public IEnumerable<GraphUser> GraphUsers { get; set; }

        /// <summary>The token(s) for the next page; null when this was the last page.</summary>
        public IEnumerable<string> ContinuationToken { get; set; }
    }

    /// <summary>Graph REST client: GET {collection}/_apis/graph/users, paged by the x-ms-continuationtoken header.</summary>
    public class GraphHttpClient : VssHttpClientBase
    {
        public GraphHttpClient(Uri baseUrl, VssCredentials credentials) : base(baseUrl, credentials)
        {
        }

        public GraphHttpClient(Uri baseUrl, VssCredentials credentials, params DelegatingHandler[] handlers) : base(baseUrl, credentials, handlers)
        {
        }

        public GraphHttpClient(Uri baseUrl, VssCredentials credentials, VssHttpRequestSettings settings) : base(baseUrl, credentials, settings)
        {
        }

        public GraphHttpClient(Uri baseUrl, VssCredentials credentials, VssHttpRequestSettings settings, params DelegatingHandler[] handlers) : base(baseUrl, credentials, settings, handlers)
        {
        }

        public GraphHttpClient(Uri baseUrl, HttpMessageHandler pipeline, bool disposeHandler) : base(baseUrl, pipeline, disposeHandler)
        {
        }

        public async Task<PagedGraphUsers> ListUsersAsync(IEnumerable<string> subjectTypes = null, string continuationToken = null, object userState = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var query = new List<KeyValuePair<string, string>>
            {
                Q("subjectTypes", subjectTypes == null ? null : string.Join(",", subjectTypes)),
                Q("continuationToken", continuationToken),
                Q("api-version", "7.1-preview.1"),
            };
            using (var response = await SendRawAsync(HttpMethod.Get, "_apis/graph/users", query, null, cancellationToken).ConfigureAwait(false))
            {
                var body = await ReadAsync<JObject>(response).ConfigureAwait(false);
                var users = body?["value"]?.ToObject<List<GraphUser>>() ?? new List<GraphUser>();
                IEnumerable<string> next = response.Headers.TryGetValues("x-ms-continuationtoken", out var values) ? values.ToList() : null;
                return new PagedGraphUsers { GraphUsers = users, ContinuationToken = next };
            }
        }
    }
}

namespace Microsoft.VisualStudio.Services.Identity
{
    /// <summary>An identity as the server's connectionData reports it.</summary>
    public class Identity
    {
        /// <summary>
        /// The client library's Identity carries many more members, such as its descriptor and
        /// properties, but this stub holds only these.
        /// </summary>
        public Guid Id { get; set; }

        public string ProviderDisplayName { get; set; }

        public string CustomDisplayName { get; set; }

        public string DisplayName => string.IsNullOrEmpty(CustomDisplayName) ? ProviderDisplayName : CustomDisplayName;

        public bool IsActive { get; set; }
    }
}
