// Stands in for Microsoft.TeamFoundation.Client (TFS client object model, not served here): the connections to a
// configuration server and to its project collections, and the services they hand out. Each works through HTTP
// requests to the URL it was given (see TfsHttp).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.TeamFoundation.Build.Client;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.Framework.Common;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.VisualStudio.Services.Common;
using Newtonsoft.Json.Linq;

namespace Microsoft.TeamFoundation.Client
{
    /// <summary>A connection to a server (configuration server) or to one project collection.</summary>
    public abstract class TfsConnection : IDisposable
    {
        private readonly ConcurrentDictionary<Type, object> services = new ConcurrentDictionary<Type, object>();
        private TeamFoundationIdentity authorizedIdentity;
        private Guid instanceId;

        protected TfsConnection(Uri uri, VssCredentials credentials)
        {
            Uri = uri ?? throw new ArgumentNullException(nameof(uri));
            Credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
            Http = new TfsHttp(uri, credentials.Windows?.Credentials);
        }

        public Uri Uri { get; }

        public VssCredentials Credentials { get; }

        public virtual string Name => Uri.AbsoluteUri.TrimEnd('/');

        public virtual Guid InstanceId
        {
            get
            {
                if (instanceId == Guid.Empty)
                {
                    EnsureAuthenticated();
                }

                return instanceId;
            }
        }

        /// <summary>The identity the server sees for these credentials; reading it authenticates first.</summary>
        public TeamFoundationIdentity AuthorizedIdentity
        {
            get
            {
                EnsureAuthenticated();
                return authorizedIdentity;
            }
        }

        public bool HasAuthenticated => authorizedIdentity != null;

        /// <summary>The root of the catalog below this connection (its collections or its team projects).</summary>
        public abstract CatalogNode CatalogNode { get; }

        internal TfsHttp Http { get; }

        /// <summary>Asks the server who these credentials are (GET _apis/connectionData).</summary>
        public void Authenticate()
        {
            var data = Http.Get("_apis/connectionData");
            var user = data?["authenticatedUser"] as JObject;
            if (user == null)
            {
                throw new TeamFoundationServerUnauthorizedException("TF30063: You are not authorized to access " + Uri + ".");
            }

            if (instanceId == Guid.Empty)
            {
                Guid.TryParse((string)data["instanceId"], out instanceId);
            }

            authorizedIdentity = new TeamFoundationIdentity(user);
        }

        public void EnsureAuthenticated()
        {
            if (!HasAuthenticated)
            {
                Authenticate();
            }
        }

        internal void SetInstanceId(Guid id)
        {
            instanceId = id;
        }

        /// <summary>One instance per service type and connection; null for a service this connection does not offer.</summary>
        public object GetService(Type serviceType)
        {
            return services.GetOrAdd(serviceType, CreateService);
        }

        public T GetService<T>()
        {
            return (T)GetService(typeof(T));
        }

        protected virtual object CreateService(Type serviceType)
        {
            if (serviceType == typeof(IIdentityManagementService))
            {
                return new IdentityManagementService(Http);
            }

            return null;
        }

        /// <summary>Drops the services handed out (the memory cache of connections disposes expired ones).</summary>
        public void Dispose()
        {
            services.Clear();
        }

        public override string ToString() => Name;
    }

    /// <summary>The server level: knows the project collections (GET {server}/_apis/projectCollections).</summary>
    public class TfsConfigurationServer : TfsConnection
    {
        private readonly ConcurrentDictionary<Guid, TfsTeamProjectCollection> collections = new ConcurrentDictionary<Guid, TfsTeamProjectCollection>();

        public TfsConfigurationServer(Uri serverUri, VssCredentials credentials) : base(serverUri, credentials)
        {
        }

        public override CatalogNode CatalogNode => new CatalogNode(CatalogResourceTypes.OrganizationalRoot, "Organizational Root", new Dictionary<string, string>(), QueryCollections);

        /// <summary>The collection with this instance id, or null when the server has none.</summary>
        public TfsTeamProjectCollection GetTeamProjectCollection(Guid collectionId)
        {
            if (collections.TryGetValue(collectionId, out var known))
            {
                return known;
            }

            var node = QueryCollections(new[] { CatalogResourceTypes.ProjectCollection })
                .FirstOrDefault(child => Guid.TryParse(child.Resource.Properties["InstanceId"], out var id) && id == collectionId);
            if (node == null)
            {
                return null;
            }

            var collectionUri = new Uri(Uri.AbsoluteUri.TrimEnd('/') + "/" + Uri.EscapeDataString(node.Resource.DisplayName));
            return collections.GetOrAdd(collectionId, id => new TfsTeamProjectCollection(collectionUri, Credentials, id));
        }

        private IEnumerable<CatalogNode> QueryCollections(IEnumerable<Guid> resourceTypes)
        {
            if (!resourceTypes.Contains(CatalogResourceTypes.ProjectCollection))
            {
                return Enumerable.Empty<CatalogNode>();
            }

            var answer = Http.Get("_apis/projectCollections");
            return (answer?["value"] ?? new JArray()).Select(collection => new CatalogNode(
                CatalogResourceTypes.ProjectCollection,
                (string)collection["name"],
                new Dictionary<string, string> { ["InstanceId"] = (string)collection["id"] },
                types => Enumerable.Empty<CatalogNode>())).ToList();
        }
    }

    /// <summary>One project collection ({server}/{collection name}): its team projects and its services.</summary>
    public class TfsTeamProjectCollection : TfsConnection
    {
        public TfsTeamProjectCollection(Uri collectionUri, VssCredentials credentials) : base(collectionUri, credentials)
        {
        }

        internal TfsTeamProjectCollection(Uri collectionUri, VssCredentials credentials, Guid instanceId) : base(collectionUri, credentials)
        {
            SetInstanceId(instanceId);
        }

        public override CatalogNode CatalogNode => new CatalogNode(CatalogResourceTypes.ProjectCollection, Name, new Dictionary<string, string>(), QueryProjects);

        private IEnumerable<CatalogNode> QueryProjects(IEnumerable<Guid> resourceTypes)
        {
            if (!resourceTypes.Contains(CatalogResourceTypes.TeamProject))
            {
                return Enumerable.Empty<CatalogNode>();
            }

            // Only the first 1000 projects the server returns become child nodes in this stub,
            // whereas the TFS client's catalog lists every team project of the collection.
            var answer = Http.Get("_apis/projects", TfsHttp.Q("$top", 1000));
            return (answer?["value"] ?? new JArray()).Select(project => new CatalogNode(
                CatalogResourceTypes.TeamProject,
                (string)project["name"],
                new Dictionary<string, string> { ["ProjectId"] = (string)project["id"], ["ProjectName"] = (string)project["name"] },
                types => Enumerable.Empty<CatalogNode>())).ToList();
        }

        protected override object CreateService(Type serviceType)
        {
            if (serviceType == typeof(WorkItemStore))
            {
                return new WorkItemStore(this);
            }

            if (serviceType == typeof(VersionControlServer))
            {
                return new VersionControlServer(this);
            }

            if (serviceType == typeof(IBuildServer))
            {
                return new BuildServer(Http);
            }

            return base.CreateService(serviceType);
        }
    }
}
