/*
 * Hands out REST clients that time their requests. When one of four client types is requested
 * through this connection, a subclass of that type with a TfsRequestTimeTrackingHandler in its
 * pipeline is fetched instead, and it is returned typed as the base client. Because GetClient is
 * hidden with new rather than overridden, only calls made on a
 * PerformanceDecoratedVssConnection-typed reference take this path.
 */
using System;
using Microsoft.TeamFoundation.Core.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.Graph.Client;
using Microsoft.VisualStudio.Services.WebApi;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest
{
    public class PerformanceDecoratedVssConnection : VssConnection
    {
        public PerformanceDecoratedVssConnection(Uri baseUrl, VssCredentials credentials)
           : base(baseUrl, credentials)
        {
        }

        public new T GetClient<T>() where T : VssHttpClientBase
        {
            // Dispatches on the exact requested type. Asking for one of the subclasses directly,
            // or for any other client, falls through to base.GetClient unchanged.
            if (typeof(T) == typeof(WorkItemTrackingHttpClient))
            {
                return (T)(object)GetProperClient<WorkItemTrackingHttpClient, PerformanceWorkItemTrackingHttpClient>();
            }
            else if (typeof(T) == typeof(ProjectCollectionHttpClient))
            {
                return (T)(object)GetProperClient<ProjectCollectionHttpClient, PerformanceProjectCollectionHttpClient>();
            }
            else if (typeof(T) == typeof(ProjectHttpClient))
            {
                return (T)(object)GetProperClient<ProjectHttpClient, PerformanceProjectHttpClient>();
            }
            else if (typeof(T) == typeof(GraphHttpClient))
            {
                return (T)(object)GetProperClient<GraphHttpClient, PerformanceGraphHttpClient>();
            }
            return base.GetClient<T>();
        }

        /// <summary>
        /// Calls this class's GetClient with the subclass P. P matches none of the four checks, so
        /// the base connection creates it, and the constraint P : T lets the caller cast the result
        /// back to the type it asked for.
        /// </summary>
        private VssHttpClientBase GetProperClient<T, P>() where T : VssHttpClientBase where P : T
        {
            return GetClient<P>();
        }
    }
}
