// Stands in for the transport of the TFS client object model (Microsoft.TeamFoundation.Client, not served here): the
// SOAP object model's types do their work through this helper, as JSON requests to the server or collection URL they
// were given, at the Azure DevOps REST paths, with the Windows (network) credentials of the connection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.TeamFoundation.Client
{
    internal sealed class TfsHttp
    {
        internal const string ApiVersion = "7.1";

        private readonly HttpClient httpClient;

        public TfsHttp(Uri baseUri, ICredentials credentials)
        {
            BaseUri = baseUri ?? throw new ArgumentNullException(nameof(baseUri));
            Credentials = credentials;
            httpClient = new HttpClient(new HttpClientHandler { Credentials = credentials, PreAuthenticate = credentials != null });
        }

        public Uri BaseUri { get; }

        public ICredentials Credentials { get; }

        /// <summary>Collection or server URL + "/" + relative path, with api-version and the given query values (nulls left out).</summary>
        public Uri BuildUri(string relativePath, params KeyValuePair<string, object>[] query)
        {
            var url = BaseUri.AbsoluteUri.TrimEnd('/') + "/" + relativePath.TrimStart('/');
            var parts = query.Where(pair => pair.Value != null)
                .Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(Convert.ToString(pair.Value, System.Globalization.CultureInfo.InvariantCulture)))
                .Concat(new[] { "api-version=" + ApiVersion });
            return new Uri(url + "?" + string.Join("&", parts));
        }

        public static KeyValuePair<string, object> Q(string name, object value) => new KeyValuePair<string, object>(name, value);

        public static string Escape(string segment) => Uri.EscapeDataString(segment ?? string.Empty);

        public JToken Get(string relativePath, params KeyValuePair<string, object>[] query)
        {
            return Send(HttpMethod.Get, BuildUri(relativePath, query), null);
        }

        /// <summary>Sends JSON (or a JSON patch document) and returns the parsed answer (null when empty).</summary>
        public JToken Send(HttpMethod method, Uri uri, JToken body, string mediaType = "application/json")
        {
            HttpContent content = body == null ? null : new StringContent(body.ToString(Formatting.None), Encoding.UTF8, mediaType);
            var text = Encoding.UTF8.GetString(SendRaw(method, uri, content));
            return string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text);
        }

        public byte[] SendRaw(HttpMethod method, Uri uri, HttpContent content)
        {
            return Task.Run(() => SendRawAsync(method, uri, content)).GetAwaiter().GetResult();
        }

        private async Task<byte[]> SendRawAsync(HttpMethod method, Uri uri, HttpContent content)
        {
            var request = new HttpRequestMessage(method, uri) { Content = content };
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            HttpResponseMessage response;
            try
            {
                response = await httpClient.SendAsync(request).ConfigureAwait(false);
            }
            catch (HttpRequestException e)
            {
                throw new TeamFoundationServerException("TF400324: Team Foundation services are not available from server " + BaseUri + ". " + e.Message, e);
            }

            using (response)
            {
                var bytes = response.Content == null ? new byte[0] : await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    return bytes;
                }

                var message = ReadMessage(Encoding.UTF8.GetString(bytes)) ?? $"{(int)response.StatusCode} ({response.ReasonPhrase}) for {uri}";
                switch (response.StatusCode)
                {
                    case HttpStatusCode.Unauthorized:
                        throw new TeamFoundationServerUnauthorizedException(message);
                    case HttpStatusCode.NotFound:
                        throw new TeamFoundationServiceNotFoundException(message);
                    default:
                        throw new TeamFoundationServerException(message);
                }
            }
        }

        private static string ReadMessage(string body)
        {
            try
            {
                return string.IsNullOrWhiteSpace(body) ? null : (string)JToken.Parse(body)["message"];
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
