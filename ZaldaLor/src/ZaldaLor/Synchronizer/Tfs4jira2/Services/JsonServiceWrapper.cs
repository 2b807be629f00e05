/*
 * Gives callers an instance implementation of IJsonServiceWrapper that forwards to the static HTTP
 * helpers. The synchronous JSON members pass their arguments straight to JsonService. The two
 * Task-returning members go through JsonOp, which sends the request with RestClient and packs the
 * status code and content into a JsonHttpResponse. The synchronous members are virtual, so a
 * subclass can replace any of them.
 */
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Services;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services
{
    public class JsonServiceWrapper : IJsonServiceWrapper
    {
        /// <summary>
        /// Sends no body; JsonOp receives null for the JSON payload.
        /// </summary>
        public Task<JsonHttpResponse> GetJsonResponse(string url, IAuthentication auth, CancellationToken cancelToken)
        {
            return JsonOp(HttpMethod.Get, url, null, auth, cancelToken);
        }

        /// <summary>
        /// Headers are optional; when omitted, null is passed through to RestClient.
        /// </summary>
        public Task<JsonHttpResponse> PutJsonResponse(string url, IAuthentication auth, object json, CancellationToken cancelToken, IDictionary<string, string> headers = null)
        {
            return JsonOp(HttpMethod.Put, url, json, auth, cancelToken, headers);
        }

        /// <summary>
        /// Delegates to the header-taking overload with null headers.
        /// </summary>
        public virtual JToken GetJson(string url, IAuthentication authentication)
        {
            return GetJson(url, authentication, null);
        }

        public virtual JToken GetJson(string url, IAuthentication authentication, IDictionary<string, string> headers)
        {
            return JsonService.GetJson(url, authentication, headers);
        }

        public virtual JToken PostJson(string url, IAuthentication authentication, object json, HttpStatusCode expectedCode)
        {
            return JsonService.PostJson(url, authentication, json, expectedCode);
        }

        public virtual JToken PostJson(string url, IAuthentication authentication, object json, HttpStatusCode expectedCode, IDictionary<string, string> headers)
        {
            return JsonService.PostJson(url, authentication, json, expectedCode, headers);
        }

        public virtual JToken PutJson(string url, IAuthentication authentication, object json, HttpStatusCode expectedCode)
        {
            return JsonService.PutJson(url, authentication, json, expectedCode);
        }

        public virtual JToken DeleteJson(string url, IAuthentication authentication, object json, HttpStatusCode expectedCode)
        {
            return JsonService.DeleteJson(url, authentication, json, expectedCode);
        }

        /// <summary>
        /// ConfigureAwait(false) keeps the continuation from resuming on the caller's
        /// synchronization context, which avoids a deadlock when a caller blocks on the returned
        /// task.
        /// </summary>
        private async Task<JsonHttpResponse> JsonOp(HttpMethod operation, string url, object json, IAuthentication auth, CancellationToken cancelToken, IDictionary<string, string> headers = null)
        {
            var response = await RestClient.SendRequestAsync(operation, url, json, auth, cancelToken, headers)
                .ConfigureAwait(false);

            return new JsonHttpResponse(response.StatusCode, response.Content);
        }
    }
}
