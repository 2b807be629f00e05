// Stands in for Microsoft.VisualStudio.Services.WebApi (client library not served here): the connection, the base of
// the REST clients, paged lists, identity references and JSON patch documents. Requests go to the collection URL the
// connection was given, JSON in and out.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.Graph.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.VisualStudio.Services.WebApi
{
    /// <summary>A connection to one collection: hands out one REST client per client type, all with its credentials.</summary>
    public class VssConnection : IDisposable
    {
        private readonly ConcurrentDictionary<Type, VssHttpClientBase> clients = new ConcurrentDictionary<Type, VssHttpClientBase>();
        private Identity.Identity authorizedIdentity;

        public VssConnection(Uri baseUrl, VssCredentials credentials)
        {
            Uri = baseUrl ?? throw new ArgumentNullException(nameof(baseUrl));
            Credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
        }

        public Uri Uri { get; }

        public VssCredentials Credentials { get; }

        /// <summary>The identity the server sees for these credentials (read from connectionData on first use).</summary>
        public Identity.Identity AuthorizedIdentity
        {
            get
            {
                if (authorizedIdentity == null)
                {
                    using (var client = new VssHttpClientBase(Uri, Credentials))
                    {
                        var data = client.SendAsync<JObject>(HttpMethod.Get, "_apis/connectionData", null, null, CancellationToken.None).GetAwaiter().GetResult();
                        authorizedIdentity = data["authenticatedUser"]?.ToObject<Identity.Identity>() ?? new Identity.Identity();
                    }
                }

                return authorizedIdentity;
            }
        }

        /// <summary>Creates the client of type T on first request (through its (Uri, VssCredentials) constructor) and reuses it.</summary>
        public T GetClient<T>() where T : VssHttpClientBase
        {
            return (T)clients.GetOrAdd(typeof(T), type => (VssHttpClientBase)Activator.CreateInstance(type, Uri, Credentials));
        }

        public void Dispose()
        {
            foreach (var client in clients.Values)
            {
                client.Dispose();
            }

            clients.Clear();
        }
    }

    /// <summary>Base of the REST clients: sends JSON requests relative to the collection URL and turns failures into Vss exceptions.</summary>
    public class VssHttpClientBase : IDisposable
    {
        protected static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver { NamingStrategy = new Newtonsoft.Json.Serialization.CamelCaseNamingStrategy { ProcessDictionaryKeys = false } },
            Converters = { new Newtonsoft.Json.Converters.StringEnumConverter { NamingStrategy = new Newtonsoft.Json.Serialization.CamelCaseNamingStrategy() } },
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
        };

        private readonly HttpClient httpClient;
        private readonly VssCredentials credentials;

        public VssHttpClientBase(Uri baseUrl, VssCredentials credentials)
            : this(baseUrl, credentials, new VssHttpRequestSettings())
        {
        }

        public VssHttpClientBase(Uri baseUrl, VssCredentials credentials, params DelegatingHandler[] handlers)
            : this(baseUrl, credentials, new VssHttpRequestSettings(), handlers)
        {
        }

        public VssHttpClientBase(Uri baseUrl, VssCredentials credentials, VssHttpRequestSettings settings)
            : this(baseUrl, credentials, settings, new DelegatingHandler[0])
        {
        }

        public VssHttpClientBase(Uri baseUrl, VssCredentials credentials, VssHttpRequestSettings settings, params DelegatingHandler[] handlers)
            : this(baseUrl, BuildPipeline(credentials, handlers), true)
        {
            this.credentials = credentials;
            httpClient.Timeout = (settings ?? new VssHttpRequestSettings()).SendTimeout;
        }

        public VssHttpClientBase(Uri baseUrl, HttpMessageHandler pipeline, bool disposeHandler)
        {
            BaseAddress = baseUrl ?? throw new ArgumentNullException(nameof(baseUrl));
            httpClient = new HttpClient(pipeline ?? new HttpClientHandler(), disposeHandler);
        }

        public Uri BaseAddress { get; }

        private static HttpMessageHandler BuildPipeline(VssCredentials credentials, DelegatingHandler[] handlers)
        {
            HttpMessageHandler pipeline = new HttpClientHandler
            {
                Credentials = credentials?.NetworkCredentials,
                UseDefaultCredentials = false,
                PreAuthenticate = credentials?.NetworkCredentials != null,
            };
            foreach (var handler in (handlers ?? new DelegatingHandler[0]).Where(h => h != null).Reverse())
            {
                handler.InnerHandler = pipeline;
                pipeline = handler;
            }

            return pipeline;
        }

        /// <summary>Builds "{collection}/{relativePath}?{query}" leaving out null query values.</summary>
        protected internal Uri BuildUri(string relativePath, IEnumerable<KeyValuePair<string, string>> query)
        {
            var url = BaseAddress.AbsoluteUri.TrimEnd('/') + "/" + relativePath.TrimStart('/');
            var parts = (query ?? Enumerable.Empty<KeyValuePair<string, string>>())
                .Where(pair => pair.Value != null)
                .Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value))
                .ToList();
            return new Uri(parts.Count == 0 ? url : url + (url.Contains("?") ? "&" : "?") + string.Join("&", parts));
        }

        protected internal async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string relativePath, IEnumerable<KeyValuePair<string, string>> query, HttpContent content, CancellationToken cancellationToken)
        {
            var request = new HttpRequestMessage(method, BuildUri(relativePath, query)) { Content = content };
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            credentials?.ApplyTo(request);

            HttpResponseMessage response;
            try
            {
                response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException e)
            {
                throw new VssServiceException(e.Message, e);
            }

            if (response.IsSuccessStatusCode)
            {
                return response;
            }

            var body = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            response.Dispose();
            var message = ReadErrorMessage(body) ?? $"{(int)response.StatusCode} ({response.ReasonPhrase}) for {request.RequestUri}";
            // Only a 401 gets its own exception type in this stub; every other failure becomes a
            // plain VssServiceException carrying the body's message. The public client rebuilds
            // the specific exception type the server names in the error body, so narrower catch
            // blocks written against it will not fire here.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new VssUnauthorizedException(message);
            }

            throw new VssServiceException(message);
        }

        protected internal async Task<T> SendAsync<T>(HttpMethod method, string relativePath, IEnumerable<KeyValuePair<string, string>> query, object body, CancellationToken cancellationToken, string mediaType = "application/json")
        {
            HttpContent content = null;
            if (body != null)
            {
                content = new StringContent(JsonConvert.SerializeObject(body, SerializerSettings), Encoding.UTF8, mediaType);
            }

            using (var response = await SendRawAsync(method, relativePath, query, content, cancellationToken).ConfigureAwait(false))
            {
                return await ReadAsync<T>(response).ConfigureAwait(false);
            }
        }

        protected internal static async Task<T> ReadAsync<T>(HttpResponseMessage response)
        {
            var text = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(text) ? default(T) : JsonConvert.DeserializeObject<T>(text, SerializerSettings);
        }

        /// <summary>Reads the "value" array of a list response.</summary>
        protected internal async Task<List<T>> SendForListAsync<T>(HttpMethod method, string relativePath, IEnumerable<KeyValuePair<string, string>> query, object body, CancellationToken cancellationToken)
        {
            var wrapper = await SendAsync<JObject>(method, relativePath, query, body, cancellationToken).ConfigureAwait(false);
            return wrapper?["value"]?.ToObject<List<T>>(JsonSerializer.Create(SerializerSettings)) ?? new List<T>();
        }

        private static string ReadErrorMessage(string body)
        {
            try
            {
                return JObject.Parse(body).Value<string>("message");
            }
            catch (JsonException)
            {
                return null;
            }
        }

        protected static string Escape(string segment)
        {
            return Uri.EscapeDataString(segment ?? string.Empty);
        }

        protected static KeyValuePair<string, string> Q(string key, object value)
        {
            string text = value == null ? null : value is bool b ? (b ? "true" : "false") : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            return new KeyValuePair<string, string>(key, text);
        }

        public void Dispose()
        {
            httpClient.Dispose();
        }
    }

    public interface IPagedList<T> : IList<T>
    {
        string ContinuationToken { get; }
    }

    public class PagedList<T> : List<T>, IPagedList<T>
    {
        public PagedList(IEnumerable<T> items, string continuationToken) : base(items)
        {
            ContinuationToken = continuationToken;
        }

        public string ContinuationToken { get; }
    }

    /// <summary>A reference to an identity as the work item REST API returns it.</summary>
    public class IdentityRef : GraphSubjectBase
    {
        /// <summary>
        /// Beyond the base subject, this stub carries only Id, UniqueName and ImageUrl. The public
        /// IdentityRef also has members such as IsContainer, Inactive and ProfileUrl, so those JSON
        /// properties are not read into this class.
        /// </summary>
        public string Id { get; set; }

        public string UniqueName { get; set; }

        public string ImageUrl { get; set; }

        public override string ToString()
        {
            return string.IsNullOrEmpty(UniqueName) ? DisplayName : $"{DisplayName} <{UniqueName}>";
        }
    }
}

namespace Microsoft.VisualStudio.Services.WebApi.Patch
{
    public enum Operation
    {
        Add,
        Remove,
        Replace,
        Move,
        Copy,
        Test,
    }
}

namespace Microsoft.VisualStudio.Services.WebApi.Patch.Json
{
    public class JsonPatchOperation
    {
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter), true)]
        [JsonProperty("op")]
        public Operation Operation { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("from", NullValueHandling = NullValueHandling.Ignore)]
        public string From { get; set; }

        [JsonProperty("value")]
        public object Value { get; set; }
    }

    /// <summary>A list of JSON patch operations, sent as application/json-patch+json.</summary>
    public class JsonPatchDocument : List<JsonPatchOperation>
    {
    }
}
