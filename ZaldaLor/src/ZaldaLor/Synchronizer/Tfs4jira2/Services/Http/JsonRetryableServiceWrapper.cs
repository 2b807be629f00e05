/*
 * Retries a JSON PUT until the expected HTTP status comes back. Each attempt calls the wrapped
 * service again, with no delay between attempts. A wrong status and an exception both count as a
 * failed attempt. When all attempts fail, an HttpRetryableException reports only the last outcome.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Common.Http;
using log4net;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.Http
{
    public class JsonRetryableServiceWrapper : IJsonRetryableServiceWrapper
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (JsonRetryableServiceWrapper));
        private readonly IJsonServiceWrapper jsonServiceWrapper;

        public JsonRetryableServiceWrapper(IJsonServiceWrapper jsonServiceWrapper)
        {
            this.jsonServiceWrapper = jsonServiceWrapper;
        }

        public Task<JsonHttpResponse> RetryablePutJson(string url, IAuthentication auth, object json,
            HttpStatusCode expectedCode, CancellationToken cancelToken, IDictionary<string, string> headers = null,
            int attemptCount = 3)
        {
            // The lambda sends the whole PUT again on every attempt, reusing the same body,
            // headers and cancellation token.
            return CallWithRetires(
                url,
                expectedCode,
                attemptCount,
                () => jsonServiceWrapper.PutJsonResponse(url, auth, json, cancelToken, headers));
        }

        private async Task<JsonHttpResponse> CallWithRetires(
            string url,
            HttpStatusCode expectedCode,
            int attemptCount,
            Func<Task<JsonHttpResponse>> httpFunction)
        {
            // Zero or negative counts still make one attempt.
            if (attemptCount < 1)
            {
                attemptCount = 1;
            }
            
            Exception exception = null;
        
            HttpStatusCode? responseCode = null;

            for (int attempt = 1; attempt <= attemptCount; attempt++)
            {
                try
                {
                    var response = await httpFunction().ConfigureAwait(false);

                    if (response.StatusCode == expectedCode)
                    {
                        return response;
                    }
                    else
                    {
                        // Clearing the exception keeps only the latest outcome: e.g. an exception
                        // on attempt 1 followed by 500 on attempts 2 and 3 throws with code 500
                        // and no inner exception.
                        responseCode = response.StatusCode;
                        exception = null;
                        
                        Log.Debug($"Got unexpected response http code from url ${url}. Expected: ${expectedCode}, got: ${response.StatusCode}. Attempt: ${attempt}");    
                    }
                    
                }
                catch (Exception e)
                {
                    // In the same way, a final exception drops any earlier status code.
                    responseCode = null;
                    exception = e;
                    
                    Log.Debug($"Error while connecting to ${url}.: Attempt ${attempt}");    
                }
            }

            // When this line is reached, exactly one of the status code and the inner exception is
            // set.
            throw new HttpRetryableException("Failed connecting to " + url, responseCode, exception);
        }
    }
}
