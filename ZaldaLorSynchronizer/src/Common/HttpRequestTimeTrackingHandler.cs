/*
 * Message handler that times each request through the inner handler and then reports the URL,
 * method, elapsed milliseconds and the request's Content-Length header through the
 * JiraRequestFinished event.
 */
using log4net;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaLor.Synchronizer.Common
{
    public class HttpRequestTimeTrackingHandler : DelegatingHandler
    {
        private readonly ILog Log = LogManager.GetLogger(typeof(HttpRequestTimeTrackingHandler));

        public HttpRequestTimeTrackingHandler()
        {
        }

        public HttpRequestTimeTrackingHandler(HttpMessageHandler httpMessageHandler) : base(httpMessageHandler)
        {
        }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            var sw = Stopwatch.StartNew();
            // If the inner handler throws or is cancelled, nothing is reported and the exception
            // propagates to the caller.
            var httpResponseMessage = await base.SendAsync(request, cancellationToken)
                .ConfigureAwait(false);
            long elapsedMilliseconds = sw.ElapsedMilliseconds;
            var url = request.RequestUri;
            string httpMethod = request.Method.Method;
            // Reported as "missing" when the header is absent; otherwise only its first value is
            // used.
            string contentLength = "missing";
            if (request.Headers.TryGetValues("Content-Length", out var values))
            { 
                contentLength = values.First();
            };
            RequestTimeEventSource.Log.JiraRequestFinished(url.ToString(), httpMethod, elapsedMilliseconds, contentLength);

            return httpResponseMessage;
        }
    }
}
