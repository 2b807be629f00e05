/*
 * Wraps the project REST client so that each request it sends also passes through a new
 * TfsRequestTimeTrackingHandler. Each constructor forwards to the matching base constructor and
 * adds that timing handler to whatever pipeline the caller supplied.
 */
using Microsoft.TeamFoundation.Core.WebApi;
using Microsoft.VisualStudio.Services.Common;
using System;
using System.Linq;
using System.Net.Http;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest;

namespace ZaldaLor.Synchronizer.Connectors.Tfs
{
    public class PerformanceProjectHttpClient : ProjectHttpClient
    {
        public PerformanceProjectHttpClient(Uri baseUrl, VssCredentials credentials)
            : base(baseUrl, credentials, new TfsRequestTimeTrackingHandler())
        {
        }

        /// <summary>
        /// The timing handler is appended after the caller's handlers, so it is always last in the
        /// array the base client receives. With no handlers passed, the array holds only the timing
        /// handler.
        /// </summary>
        public PerformanceProjectHttpClient(Uri baseUrl, VssCredentials credentials, params DelegatingHandler[] handlers)
            : base(baseUrl, credentials, handlers.Append(new TfsRequestTimeTrackingHandler()).ToArray())
        {
        }

        public PerformanceProjectHttpClient(Uri baseUrl, VssCredentials credentials, VssHttpRequestSettings settings)
            : base(baseUrl, credentials, settings, new TfsRequestTimeTrackingHandler())
        {
        }

        public PerformanceProjectHttpClient(Uri baseUrl, VssCredentials credentials, VssHttpRequestSettings settings, params DelegatingHandler[] handlers)
            : base(baseUrl, credentials, settings, handlers.Append(new TfsRequestTimeTrackingHandler()).ToArray())
        {
        }

        /// <summary>
        /// When a ready-made pipeline is given, the timing handler wraps that pipeline instead of
        /// joining a handler list, and disposeHandler is forwarded unchanged.
        /// </summary>
        public PerformanceProjectHttpClient(Uri baseUrl, HttpMessageHandler pipeline, bool disposeHandler)
            : base(baseUrl, new TfsRequestTimeTrackingHandler(pipeline), disposeHandler)
        {
        }
    }
}
