#if !FORGE
using System.DirectoryServices.AccountManagement;
#endif
using System.Net.Http;
using System.Net;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Threading;
using System;
using System.IO;
using System.Text;
using System.Web.Mvc;
using ZaldaLor.Synchronizer.Common.Http;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace ZaldaLor.Synchronizer.Client
{
    public static class RestClient
    {
        public static async Task<Stream> Request(HttpMethod method, string url, object json, IReadOnlyCollection<HttpStatusCode> expectedCodes, IAuthentication authentication, IDictionary<string, string> headers = null)
        {
            return await RequestAsync(method, url, json, expectedCodes, authentication, CancellationToken.None, headers).ConfigureAwait(false);
        }

        /// <summary>
        ///     Execute REST request
        /// </summary>
        /// <returns>returns a JSON response</returns>
        /// <exception cref="HttpRequestException">Request has failed or response received with unexpected status code</exception>
        public static async Task<Stream> RequestAsync(HttpMethod method, string url, object json,
            IReadOnlyCollection<HttpStatusCode> expectedCodes, IAuthentication authentication, CancellationToken cancellationToken, IDictionary<string, string> headers = null)
        {
            var responseMessage = await SendRequestAsync(method, url, json, authentication, cancellationToken, headers).ConfigureAwait(false);
            
            if (!responseMessage.IsSuccessStatusCode)
            {
                var responseString = await responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (TryParseErrorResponse(responseString, out var errorString))
                {
                    throw new HttpRequestException($"Request failed - {responseMessage.StatusCode} ({responseMessage.ReasonPhrase}) - {errorString}");
                }
                else
                {
                    throw new HttpRequestException($"Request failed - {responseMessage.StatusCode} ({responseMessage.ReasonPhrase})");
                }
            }

            if (expectedCodes.Count > 0)
            {
                if (expectedCodes.All(code => responseMessage.StatusCode != code))
                {
                    throw new HttpRequestException($"Unexpected status code - {responseMessage.StatusCode} ({responseMessage.ReasonPhrase}) (expected {string.Join(" or ", expectedCodes)})");
                }
            }

            return await responseMessage.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }

        public static async Task<HttpResponseMessage> SendRequestAsync(HttpMethod method, string url, object json, IAuthentication authentication, CancellationToken cancellationToken, IDictionary<string, string> headers)
        {
            var uri = new Uri(url);
            var baseUri = new Uri(uri.GetLeftPart(UriPartial.Authority), UriKind.Absolute); // https://domain.tfs.example.com
            var resource = new Uri(uri.PathAndQuery, UriKind.Relative); // /some/path?query...

            using (var requestMessage = new HttpRequestMessage(method, resource))
            {
                if (headers != null)
                {
                    foreach (var header in headers)
                    {
                        requestMessage.Headers.Add(header.Key, header.Value);
                    }
                }

                if (method != HttpMethod.Get && json != null)
                {
                    requestMessage.Content = new StringContent(JsonConvert.SerializeObject(json), Encoding.UTF8, "application/json");
                }

                var httpClientFactory = DependencyResolver.Current.GetService(typeof(IHttpClientFactory)) as IHttpClientFactory;
                if (httpClientFactory == null)
                {
                    throw new NullReferenceException("Failed to get an instance of IHttpClientFactory from the current dependency resolver");
                }

                var client = httpClientFactory.Create(baseUri, authentication);
                return await client.SendAsync(requestMessage, cancellationToken).ConfigureAwait(false);
            }
        }

        private static bool TryParseErrorResponse(string responseString, out string errorString)
        {
            try
            {
                var json = JsonConvert.DeserializeObject(responseString) as JContainer;

                var errorMessages = json?["errorMessages"];
                var errors = json?["errors"];

                var stringBuilder = new StringBuilder();
                if (errorMessages != null && errorMessages.HasValues)
                {
                    stringBuilder.Append("Error messages: ");
                    stringBuilder.Append(errorMessages);
                }
                if (errors != null && errors.HasValues)
                {
                    if (stringBuilder.Length > 0)
                    {
                        stringBuilder.Append(". ");
                    }
                    stringBuilder.Append("Errors: ");
                    stringBuilder.Append(errors);
                }

                errorString = stringBuilder.ToString();

                return true;
            }
            catch
            {
                errorString = null;
                return false;
            }
        }
    }
}
