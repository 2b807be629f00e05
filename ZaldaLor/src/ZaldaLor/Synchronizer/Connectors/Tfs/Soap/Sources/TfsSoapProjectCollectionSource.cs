/*
 * Discovers the project collections on a TFS configuration server over SOAP and exposes them
 * either as GUID/name pairs or as TfsTeamProjectCollection objects. Every public lookup re-reads
 * the server's catalog through GetProjectCollectionObjectsFrom. That method resolves each catalog
 * node to a collection and keeps only the collections that pass authentication.
 * GetProjectCollectionsFrom then turns those objects into pairs whose key is the instance GUID
 * string and whose value is a shortened display name. The configuration server connection is
 * created once, in the constructor, by a connection factory.
 */
using LanguageExt;
using log4net;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.Framework.Common;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Sources
{
    public class TfsSoapProjectCollectionSource : ITfsProjectCollectionSource
    {
        private readonly TfsCredentials tfsCredentials;
        private readonly TfsConfigurationServer tfsConfigurationServer;

        /// <summary>
        /// Leaves both the credentials and the server connection unset.
        /// </summary>
        public TfsSoapProjectCollectionSource() { }
        public TfsSoapProjectCollectionSource(TfsCredentials tfsCredentials)
        {
            this.tfsCredentials = tfsCredentials;
            // Uses the default factory; the overload below lets a caller supply its own factory.
            var connectionFactory = new TfsSoapConnectionFactory();
            tfsConfigurationServer = connectionFactory.Create(tfsCredentials);
        }

        public TfsSoapProjectCollectionSource(TfsCredentials tfsCredentials, ITfsSoapConnectionFactory tfsSoapConnectionFactory)
        {
            this.tfsCredentials = tfsCredentials;
            tfsConfigurationServer = tfsSoapConnectionFactory.Create(tfsCredentials);
        }

        public virtual List<KeyValuePair<string, string>> GetTfsCollections()
        {
            return GetProjectCollectionsFrom();
        }

        public Option<string> GetCollectionKeyByNameIfSuchCollectionExists(string collectionName)
        {
            // Matches the display value exactly and case-sensitively; when nothing matches,
            // List.Find returns a default pair whose Key is null.
            return GetProjectCollectionsFrom().Find(coll => coll.Value.Equals(collectionName)).Key;
        }

        public virtual KeyValuePair<string, string>? GetProjectCollection(SyncProfile syncProfile)
        {
            var tfsProjects = GetProjectCollectionsFrom();
            if (tfsProjects == null) { return null; }

            // Casting to the nullable pair lets FirstOrDefault return null, instead of a default
            // pair, when no GUID key equals the profile's TfsCollection.
            return tfsProjects.Where(coll => coll.Key == syncProfile.TfsCollection).Select(coll => (KeyValuePair<string, string>?)coll).FirstOrDefault();
        }

        public Guid? GetProjectCollectionInstanceId()
        {
            // Looks up the collection whose GUID is stored in the credentials; null comes back
            // when no authenticated collection matches.
            var collectionObject = GetProjectCollectionObject(tfsCredentials.CollectionGuid);
            return collectionObject?.InstanceId;
        }

        public TfsTeamProjectCollection GetProjectCollectionObject(string tfsCollectionGuid)
        {
            var projectCollections = GetProjectCollectionObjectsFrom();
            if (projectCollections == null) { return null; }

            // Compares against InstanceId.ToString(), which is the lowercase hyphenated Guid form,
            // using ordinal Equals, so the argument must be written in exactly that form.
            return projectCollections.FirstOrDefault(coll => coll.InstanceId.ToString().Equals(tfsCollectionGuid));
        }

        private List<KeyValuePair<string, string>> GetProjectCollectionsFrom()
        {
            Log.Debug($"Get tfs project from {tfsConfigurationServer}");
            Preconditions.checkNotNull(tfsConfigurationServer, "Configuration cannot be retrieved from TFS, check if you have correct permissions to access it.");

            var teamProjectCollections = GetProjectCollectionObjectsFrom();

            var retrievedProjectCollections = new List<KeyValuePair<string, string>>();
            foreach (TfsTeamProjectCollection teamProjectCollection in teamProjectCollections)
            {
                if (teamProjectCollection != null)
                {
                    var teamProjectCollectionGuid = teamProjectCollection.InstanceId;
                    var teamProjectCollectionName = teamProjectCollection.Name;

                    // Keeps only the text after the last forward slash, or otherwise after the
                    // last backslash, so "Server\Coll" gives "Coll". A name with neither separator
                    // stays whole, because LastIndexOf returns -1 and Substring then starts at 0.
                    teamProjectCollectionName = teamProjectCollectionName.Contains("/")
                        ? teamProjectCollectionName.Substring(teamProjectCollectionName.LastIndexOf("/", StringComparison.Ordinal) + 1)
                        : teamProjectCollectionName.Substring(teamProjectCollectionName.LastIndexOf("\\", StringComparison.Ordinal) + 1);

                    // A name that ends in a separator leaves an empty string, which is replaced
                    // with a fixed default name.
                    if (string.IsNullOrEmpty(teamProjectCollectionName))
                    {
                        teamProjectCollectionName = "DefaultCollection";
                    }

                    // The key is the GUID in its default string form, which is the same form
                    // GetProjectCollectionObject compares against.
                    retrievedProjectCollections.Add(new KeyValuePair<string, string>(teamProjectCollectionGuid.ToString(), teamProjectCollectionName));
                }
            }

            return retrievedProjectCollections;
        }

        private IEnumerable<TfsTeamProjectCollection> GetProjectCollectionObjectsFrom()
        {
            Log.Debug($"Retrieving project collection objects from server: {tfsConfigurationServer}, with catalog node: {tfsConfigurationServer.CatalogNode}");

            Preconditions.checkNotNull(tfsConfigurationServer.CatalogNode, "Project list retrieved from TFS is empty, check if you have correct permissions to access it.");

            // Asks only for direct children of the server's catalog node that are project
            // collections; false turns recursion off.
            var collectionNodes = tfsConfigurationServer.CatalogNode.QueryChildren(
                new[] { CatalogResourceTypes.ProjectCollection },
                false,
                CatalogQueryOptions.None
            );

            Log.Debug("Getting TFS team project collection objects...");

            // Parses each node's InstanceId property into a Guid and resolves it to a collection
            // object, then drops nulls and collections that fail authentication. ToList runs the
            // whole chain, including one authentication call per collection, on every call to this
            // method.
            var tfsTeamProjectCollections = collectionNodes
                .Select(collectionNode => new Guid(collectionNode.Resource.Properties["InstanceId"]))
                .Select(tfsConfigurationServer.GetTeamProjectCollection)
                .Where(collection => collection is object)
                .Where(IsTeamProjectCollectionAuthenticated)
                .ToList();

            Log.Debug("TFS team project collection objects ready.");
            return tfsTeamProjectCollections;
        }

        private bool IsTeamProjectCollectionAuthenticated(TfsTeamProjectCollection collection)
        {
            try
            {
                // A collection that throws here is left out of the results and the reason is
                // logged only at debug level, so callers see it as absent rather than as an error.
                collection.EnsureAuthenticated();
                return true;
            }
            catch (Exception exception)
            {
                Log.Debug("Collection " + collection.Name + " cannot be enabled because: " + exception.Message);
                return false;
            }
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsSoapProjectCollectionSource));
    }
}
