/*
 * Subclasses the work item tracking REST client so that each constructor adds a
 * TfsRequestTimeTrackingHandler. The overloads mirror the base client's: credentials alone, with
 * settings, with extra delegating handlers (the timer is appended last), or with a ready pipeline
 * (the timer wraps it). PerformanceDecoratedVssConnection requests this type whenever a
 * WorkItemTrackingHttpClient is asked for.
 */
using System;
using System.Linq;
using System.Net.Http;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.VisualStudio.Services.Common;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest
{
    public class PerformanceWorkItemTrackingHttpClient : WorkItemTrackingHttpClient
    {
        public PerformanceWorkItemTrackingHttpClient(Uri baseUrl, VssCredentials credentials) : base(baseUrl, credentials, new TfsRequestTimeTrackingHandler())
        {
        }

        /// <summary>
        /// The caller's handlers stay in their order and the timer is added after them, so their
        /// processing runs before the timer's inner call.
        /// </summary>
        public PerformanceWorkItemTrackingHttpClient(Uri baseUrl, VssCredentials credentials, params DelegatingHandler[] handlers)
            : base(baseUrl, credentials, handlers.Append(new TfsRequestTimeTrackingHandler()).ToArray())
        {
        }

        public PerformanceWorkItemTrackingHttpClient(Uri baseUrl, VssCredentials credentials, VssHttpRequestSettings settings) : base(baseUrl, credentials, settings, new TfsRequestTimeTrackingHandler())
        {
        }

        public PerformanceWorkItemTrackingHttpClient(Uri baseUrl, VssCredentials credentials, VssHttpRequestSettings settings, params DelegatingHandler[] handlers)
            : base(baseUrl, credentials, settings, handlers.Append(new TfsRequestTimeTrackingHandler()).ToArray())
        {
        }

        /// <summary>
        /// Unlike the array overloads, here the timer sits outermost and its inner handler is the
        /// given pipeline.
        /// </summary>
        public PerformanceWorkItemTrackingHttpClient(Uri baseUrl, HttpMessageHandler pipeline, Boolean disposeHandler)
            : base(baseUrl, new TfsRequestTimeTrackingHandler(pipeline), disposeHandler)
        {
        }
    }
}
