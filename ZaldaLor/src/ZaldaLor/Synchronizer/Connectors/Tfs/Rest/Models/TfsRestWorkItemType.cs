/*
 * Copies the name and reference name of a REST work item type once, at construction; later changes
 * to the source object are not seen.
 */
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models
{
    public class TfsRestWorkItemType : IWorkItemType
    {
        public TfsRestWorkItemType(
            WorkItemType workItemType)
        {
            // A null workItemType fails here with a NullReferenceException.
            Name = workItemType.Name;
            ReferenceName = workItemType.ReferenceName;
        }

        public string Name { get; }

        public string ReferenceName { get; }
    }
}
