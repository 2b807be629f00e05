using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using TfsServer;
using ZaldaLor.Synchronizer.Connectors;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services;

namespace Synchronizer.Tests
{
    /// <summary>Starts the TFS stand-in (stubs/TfsServer) on a free loopback port, seeded from its data file.</summary>
    public sealed class TfsStandInFixture : IDisposable
    {
        public const string AlphaProjectId = "0a1b2c3d-4e5f-4a6b-8c7d-9e0f1a2b3c4d";
        public const string CollectionId = "5f0c8a43-2d8e-4b57-9d1c-3a4e6f7b8c90";

        public TfsStandInFixture()
        {
            var port = WebHostFixture.FreePort();
            Server = new TfsStandIn(port);
            Server.Start();
        }

        public TfsStandIn Server { get; }

        /// <summary>The server URL as a profile holds it (TfsUrl), without the collection.</summary>
        public string TfsUrl => Server.BaseUrl.TrimEnd('/');

        /// <summary>A two-way profile on the stand-in's project Alpha, cloud (REST) or on-premises (SOAP), that maps
        /// title, state and area path and keeps the Jira key in Custom.JiraKey.</summary>
        public SyncProfile Profile(bool hostedTfs)
        {
            var profile = new SyncProfile(Guid.NewGuid())
            {
                Name = hostedTfs ? "Cloud" : "On-premises",
                HostedTfs = hostedTfs,
                TfsUrl = TfsUrl,
                TfsUser = "ada@example.com",
                TfsDomain = hostedTfs ? null : "EXAMPLE",
                TfsPassword = "personal-access-token",
                TfsCollection = CollectionId,
                TfsProject = AlphaProjectId,
                TfsJiraCustomFieldName = "Custom.JiraKey",
                SyncDirection = 3,
            };
            foreach (var field in new[] { "System.Title", "System.State", "System.AreaPath" })
            {
                profile.FieldMappings.Add(new FieldMapping { TfsField = field });
            }

            return profile;
        }

        public void Dispose() => Server.Dispose();
    }

    /// <summary>The services as the web application wires them: one RootDependencyResolver for the test run.</summary>
    public sealed class TfsWiring
    {
        public static readonly TfsWiring Instance = new TfsWiring();

        private readonly System.Web.Http.Dependencies.IDependencyResolver resolver;

        private TfsWiring()
        {
            // The web host's application folder, here the test's (TfsService names its client cache under App_Data there).
            if (System.Web.HttpRuntime.AppDomainAppPath == null)
            {
                AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            }

            resolver = (System.Web.Http.Dependencies.IDependencyResolver)DatabaseFixture.Wire();
        }

        public T Resolve<T>() => (T)resolver.GetService(typeof(T));

        public ITfsConnector Connect(SyncProfile profile) =>
            Resolve<ITfsConnectorFactory>().CreateTfsConnector(new SynchronizationProfile(profile), Resolve<IConfigService>());
    }
}
