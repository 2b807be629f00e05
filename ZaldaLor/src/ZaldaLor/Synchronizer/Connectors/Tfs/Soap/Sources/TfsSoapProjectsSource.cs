/*
 * Lists the team projects of one project collection, found by its GUID, on a TFS configuration
 * server. Each catalog node becomes a TfsProject built from its ProjectId property and display
 * name. Every call to GetProjects queries the server again, and GetProjectById scans that fresh
 * list.
 */
using log4net;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.Framework.Common;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Sources;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links;
using ZaldaLor.Synchronizer.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Sources
{
    public class TfsSoapProjectsSource : IProjectsSource
    {
        private readonly string tfsCollectionGuid;
        private readonly TfsConfigurationServer tfsConfigurationServer;

        /// <summary>
        /// tfsCollectionGuid must be a Guid string; it is parsed only when projects are requested.
        /// </summary>
        public TfsSoapProjectsSource(string tfsCollectionGuid, TfsConfigurationServer tfsConfigurationServer)
        {
            this.tfsCollectionGuid = tfsCollectionGuid;
            this.tfsConfigurationServer = tfsConfigurationServer;
        }

        public IEnumerable<IProject> GetProjects()
        {
            return GetTfsProjectsFrom(tfsConfigurationServer);
        }

        public IProject GetProjectById(string projectIdToFind)
        {
            // Re-queries the server on each call and returns null when no project id equals the
            // given one.
            return GetProjects().FirstOrDefault(project => project.Id.Equals(projectIdToFind));
        }

        private IEnumerable<IProject> GetTfsProjectsFrom(TfsConfigurationServer cfgs)
        {
            // Guid.Parse throws FormatException if the stored string is not a valid Guid.
            var guid = Guid.Parse(tfsCollectionGuid);

            Log.Debug($"Get tfs project from {guid}");
            Preconditions.checkNotNull(cfgs, "cfgs shouldn't be null");
            Preconditions.checkNotNull(guid, "collectionGuid shouldn't be null");

            Log.Debug("Getting a team project collection...");
            var teamProjectCollection = cfgs.GetTeamProjectCollection(guid);
            Log.Debug("Team project collection ready.");
            Log.Debug("Getting team projects...");
            var projects = GetCatalogOfTeamProjectsFromCollection(teamProjectCollection);
            Log.Debug("Team projects ready.");
            Preconditions.checkNotNull(projects, "projects shouldn't be null");

            // The Select is deferred, so the per-project null checks and TfsProject construction
            // run only when the caller enumerates; the catalog itself has already been fetched
            // above.
            var tfsProjects = projects.Select(delegate (CatalogNode project)
            {
                Preconditions.checkNotNull(project, "project shouldn't be null");
                Preconditions.checkNotNull(project.Resource, "project.Resource shouldn't be null");
                return new TfsProject(project.Resource.Properties["ProjectId"], project.Resource.DisplayName);
            });
            return tfsProjects;
        }

        private ReadOnlyCollection<CatalogNode> GetCatalogOfTeamProjectsFromCollection(TfsTeamProjectCollection teamProjectCollection)
        {
            Preconditions.checkNotNull(teamProjectCollection, "teamProjectCollection shouldn't be null");
            // Only direct children of the collection's catalog node that are team projects are
            // returned; nested nodes are not searched.
            var projects = teamProjectCollection.CatalogNode.QueryChildren(
                new[] { CatalogResourceTypes.TeamProject },
                false,
                CatalogQueryOptions.None
            );

            return projects;
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsSoapProjectsSource));
    }
}
