using System;
using System.Net;
using System.Net.Sockets;
using TfsServer;

namespace Synchronizer.Tests
{
    /// <summary>Starts the TFS stand-in (stubs/TfsServer) on a free loopback port, seeded from its data file.</summary>
    public sealed class TfsStandInFixture : IDisposable
    {
        public const string AlphaProjectId = "0a1b2c3d-4e5f-4a6b-8c7d-9e0f1a2b3c4d";

        public TfsStandInFixture()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = new TfsStandIn(port);
            Server.Start();
        }

        public TfsStandIn Server { get; }

        /// <summary>The server URL as a profile holds it (TfsUrl), without the collection.</summary>
        public string TfsUrl => Server.BaseUrl.TrimEnd('/');

        public Uri CollectionUri => new Uri(Server.CollectionUrl);

        public void Dispose() => Server.Dispose();
    }
}
