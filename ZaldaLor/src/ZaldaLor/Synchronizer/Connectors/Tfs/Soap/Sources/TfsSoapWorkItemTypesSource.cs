/*
 * Lists the work item types defined in the TFS project that the synchronization profile names. On
 * every call the project is looked up again among all projects in the work item store. Each of its
 * types becomes a TfsSoapWorkItemType that carries only the type name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Sources;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Domain;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Sources
{
    public class TfsSoapWorkItemTypesSource : IWorkItemTypesSource
    {
        private readonly SynchronizationProfile synchronizationProfile;
        private readonly WorkItemStore workItemStore;

        public TfsSoapWorkItemTypesSource(SynchronizationProfile synchronizationProfile, WorkItemStore workItemStore)
        {
            this.synchronizationProfile = synchronizationProfile ?? throw new ArgumentNullException(nameof(synchronizationProfile));
            this.workItemStore = workItemStore ?? throw new ArgumentNullException(nameof(workItemStore));
        }

        public async Task<IEnumerable<IWorkItemType>> GetWorkItemTypes(CancellationToken cancellationToken)
        {
            return GetProject(synchronizationProfile).WorkItemTypes.Cast<WorkItemType>().Map(itemType =>
            {
                return new TfsSoapWorkItemType(itemType.Name);
            });
        }

        private Project GetProject(SynchronizationProfile syncProfile)
        {
            // Matching is case-insensitive on the end of the project URI path, after a slash. With
            // TfsProject "Alpha", a path ending in "/alpha" matches, but one ending in "/BigAlpha"
            // does not. When several projects match, the first one found wins.
            var project = workItemStore.Projects.Cast<Project>().FirstOrDefault(p =>
                p.Uri.AbsolutePath.ToLowerInvariant().EndsWith("/" + syncProfile.TfsProject.ToLowerInvariant()));

            if (project == null)
            {
                throw new Exception("Unable to find project " + syncProfile.TfsProject);
            }

            return project;
        }
    }
}
