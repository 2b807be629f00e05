using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using System;
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Connectors.Tfs
{
    /// <summary>
    /// SafeVssConnection provides safe, reliable counterpart for interfaces contained 
    /// by <c>Microsoft.VisualStudio.Services.WebApi</c>
    /// </summary>
    public class SafeVssConnection : IDisposable
    {
        /// <summary>
        /// Owned connection, disposed last in Dispose.
        /// </summary>
        private readonly VssConnection connection;

        /// <summary>
        /// Every client handed out by GetClient, kept until Dispose.
        /// </summary>
        private readonly Queue<IDisposable> derivatives = new Queue<IDisposable>();

        public SafeVssConnection(Uri baseUrl, VssCredentials credentials)
        {
            this.connection = new VssConnection(baseUrl, credentials);
        }

        public Uri Uri
        {
            get { return this.connection.Uri; }
        }

        /// <summary>
        /// Proxy for Microsoft.VisualStudio.Services.WebApi.VssConnection.GetClient
        /// Automatically adds created clients to disposable queue.
        /// </summary>
        /// <typeparam name="T">Type of Client to create.</typeparam>
        public T GetClient<T>() where T : VssHttpClientBase
        {
            VssHttpClientBase vssHttpClient = this.connection.GetClient<T>();
            // The cast relies on each VssHttpClientBase being IDisposable. The client is queued
            // before it is returned so Dispose can release it.
            this.derivatives.Enqueue((IDisposable)vssHttpClient);

            return (T)vssHttpClient;
        }

        /// <summary>
        /// Clients are disposed in the order they were created, and all of them before the
        /// connection they came from. The connection is also disposed when no clients were created.
        /// </summary>
        public void Dispose()
        {
            // Dispose derivatives client in FIFO queue
            while (this.derivatives.Count > 0)
            {
                this.derivatives.Dequeue().Dispose();
            }

            // Dispose connection object
            this.connection.Dispose();
        }
    }
}
