/*
 * Wraps RestClient calls as blocking or awaitable helpers that send an HTTP request with an
 * optional JSON body, pass along the status codes the caller accepts, and read the response body.
 * Each public method picks a verb and funnels into JsonOp, JsonOpAsync or StringOp. The
 * single-code overloads wrap their code in a one-element array, so RestClient always receives an
 * array. JSON results are parsed into a JContainer by one shared serializer, while GetString
 * returns the raw body text. Only GetJson and the two synchronous PostJson overloads accept and
 * forward custom headers.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Client;

namespace ZaldaLor.Synchronizer.Services
{
    [System.Obsolete("Consider using IJsonServiceWrapper")]
    public static class JsonService
    {
        /// <summary>
        /// Sends no body and accepts only 200 OK as the expected status.
        /// </summary>
        public static JContainer GetJson(string url, IAuthentication authentication, IDictionary<string, string> headers = null)
        {
            return JsonOp(HttpMethod.Get, url, null, HttpStatusCode.OK, authentication, headers);
        }

        public static JContainer PostJson(string url, IAuthentication authentication, object json, HttpStatusCode expectedCode,
            IDictionary<string, string> headers = null)
        {
            return JsonOp(HttpMethod.Post, url, json, expectedCode, authentication, headers);
        }

        /// <summary>
        /// Sends no custom headers, since JsonOpAsync's headers parameter is left at its null
        /// default.
        /// </summary>
        public static async Task<JContainer> PostJsonAsync(string url, IAuthentication authentication, object json, HttpStatusCode expectedCode, CancellationToken cancellationToken)
        {
            return await JsonOpAsync(HttpMethod.Post, url, json, new[] {expectedCode}, authentication, cancellationToken).ConfigureAwait(false);
        }

        public static JContainer PostJson(string url, IAuthentication authentication, object json,
 HttpStatusCode[] expectedCodes,
            IDictionary<string, string> headers = null)
        {
            return JsonOp(HttpMethod.Post, url, json, expectedCodes, authentication, headers);
        }

        public static JContainer PutJson(string url, IAuthentication authentication, object json,
            HttpStatusCode expectedCode)
        {
            return JsonOp(HttpMethod.Put, url, json, expectedCode, authentication);
        }

        public static JContainer PutJson(string url, IAuthentication authentication, object json,
            HttpStatusCode[] expectedCodes)
        {
            return JsonOp(HttpMethod.Put, url, json, expectedCodes, authentication);
        }

        /// <summary>
        /// Unlike GetJson, a DELETE here may carry a JSON body, which is passed unchanged to
        /// RestClient.
        /// </summary>
        public static JContainer DeleteJson(string url, IAuthentication authentication, object json,
            HttpStatusCode expectedCode)
        {
            return JsonOp(HttpMethod.Delete, url, json, expectedCode, authentication);
        }

        private static JContainer JsonOp(HttpMethod operation, string url, object json,
            HttpStatusCode expectedCode, IAuthentication authentication,
            IDictionary<string, string> headers = null)
        {
            return JsonOp(operation, url, json, new[] {expectedCode}, authentication, headers);
        }

        /// <summary>
        /// The request task is resolved with SynchronouslyGetResult before any reading starts.
        /// Deserializing as JContainer accepts either a top-level JSON object or a top-level array.
        /// The nested usings dispose the JSON reader, the text reader and the stream in reverse
        /// order once parsing ends.
        /// </summary>
        private static JContainer JsonOp(HttpMethod operation, string url, object json,
            HttpStatusCode[] expectedCodes, IAuthentication authentication,
            IDictionary<string, string> headers = null)
        {
            using (var responseStream = RestClient.Request(operation, url, json, expectedCodes, authentication, headers).SynchronouslyGetResult())
            using (var reader = new StreamReader(responseStream))
            using (var jsonReader = new JsonTextReader(reader))
                return serializer.Deserialize<JContainer>(jsonReader);
        }

        /// <summary>
        /// Awaitable twin of the array-form JsonOp. The cancellationToken is passed to
        /// RestClient.RequestAsync, and parsing then runs synchronously on the stream that call
        /// returns.
        /// </summary>
        private static async Task<JContainer> JsonOpAsync(HttpMethod operation, string url, object json,
            HttpStatusCode[] expectedCodes, IAuthentication authentication, CancellationToken cancellationToken,
            IDictionary<string, string> headers = null)
        {
#pragma warning disable CA2007
            using var responseStream = await RestClient.RequestAsync(operation, url, json, expectedCodes, authentication, cancellationToken, headers).ConfigureAwait(false);
            using var reader = new StreamReader(responseStream);
            using var jsonReader = new JsonTextReader(reader);
            return serializer.Deserialize<JContainer>(jsonReader);
#pragma warning restore CA2007
        }

        public static string GetString(string url, IAuthentication authentication)
        {
            return StringOp(HttpMethod.Get, url, null, HttpStatusCode.OK, authentication);
        }

        /// <summary>
        /// Reads the entire body into a string with no JSON parsing, so callers get the text
        /// exactly as the server returned it.
        /// </summary>
        private static string StringOp(HttpMethod operation, string url, object json,
            HttpStatusCode expectedCode, IAuthentication authentication)
        {
            var expectedCodes = new[] { expectedCode };
            using (var responseStream = RestClient.Request(operation, url, json, expectedCodes, authentication).SynchronouslyGetResult())
            using (var reader = new StreamReader(responseStream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Shared by every JSON method. DateParseHandling.None keeps date-like strings as plain
        /// string tokens instead of converting them to DateTime values, so their original text is
        /// preserved.
        /// </summary>
        private static readonly JsonSerializer serializer = new JsonSerializer
        {
            DateParseHandling = DateParseHandling.None
        };

    }
}
