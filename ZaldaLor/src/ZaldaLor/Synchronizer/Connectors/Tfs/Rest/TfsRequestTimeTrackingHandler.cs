/*
 * Measures how long the inner handler takes to return a response and reports that time, with the
 * request URI, HTTP method and request length, to RequestTimeEventSource. If the inner send
 * throws, the exception propagates and nothing is logged for that request.
 */
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Common;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest
{
    public class TfsRequestTimeTrackingHandler : DelegatingHandler
    {
        /// <summary>
        /// Leaves InnerHandler unset, and a DelegatingHandler must have one assigned before its
        /// first send. The client constructors that pass the timer in a handler list do this when
        /// they chain the pipeline.
        /// </summary>
        public TfsRequestTimeTrackingHandler()
        {
        }

        public TfsRequestTimeTrackingHandler(HttpMessageHandler httpMessageHandler) : base(httpMessageHandler)
        {
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            HttpResponseMessage result = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // Elapsed time is read right after the await, so building the log strings below is not
            // counted.
            var elapsedMilliseconds = stopwatch.ElapsedMilliseconds;

            string requestUri = request.RequestUri.ToString();
            string requestMethod = request.Method.Method;
            // Stays "missing" unless the request's own headers carry Content-Length; when the
            // header has several values, only the first is logged.
            string requestLength = "missing";
            if (request.Headers.TryGetValues("Content-Length", out var contentLength))
            {
                requestLength = contentLength.First();
            }

            RequestTimeEventSource.Log.AzureRequestFinished(requestUri, requestMethod, elapsedMilliseconds, requestLength);

            return result;
        }
    }
}
