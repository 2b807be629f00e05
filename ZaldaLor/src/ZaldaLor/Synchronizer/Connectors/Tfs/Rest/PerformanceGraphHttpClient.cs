/*
 * Subclasses the Graph REST client so that every constructor puts a TfsRequestTimeTrackingHandler
 * into the message pipeline. Overloads that take a handler array append the timer after the
 * caller's handlers. The pipeline overload instead makes the given pipeline the timer's inner
 * handler, so the measured time covers everything beneath it.
 */
using System;
using System.Linq;
using System.Net.Http;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.Graph.Client;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest
{
    public class PerformanceGraphHttpClient : GraphHttpClient
    {
        public PerformanceGraphHttpClient(Uri baseUrl, VssCredentials credentials) : base(baseUrl, credentials, new TfsRequestTimeTrackingHandler())
        {
        }

        public PerformanceGraphHttpClient(Uri baseUrl, VssCredentials credentials, VssHttpRequestSettings settings) : base(baseUrl, credentials, settings, new TfsRequestTimeTrackingHandler())
        {
        }

        /// <summary>
        /// Append builds a new array and leaves the caller's array unchanged. An empty handlers
        /// array yields a pipeline whose only added handler is the timer.
        /// </summary>
        public PerformanceGraphHttpClient(Uri baseUrl, VssCredentials credentials, params DelegatingHandler[] handlers)
            : base(baseUrl, credentials, handlers.Append(new TfsRequestTimeTrackingHandler()).ToArray())
        {
        }

        public PerformanceGraphHttpClient(Uri baseUrl, VssCredentials credentials, VssHttpRequestSettings settings, params DelegatingHandler[] handlers)
            : base(baseUrl, credentials, settings, handlers.Append(new TfsRequestTimeTrackingHandler()).ToArray())
        {
        }

        /// <summary>
        /// Wrapping the pipeline puts the timer outermost here, unlike the array overloads where it
        /// comes last among the supplied handlers.
        /// </summary>
        public PerformanceGraphHttpClient(Uri baseUrl, HttpMessageHandler pipeline, Boolean disposeHandler)
            : base(baseUrl, new TfsRequestTimeTrackingHandler(pipeline), disposeHandler)
        {
        }
    }
}
