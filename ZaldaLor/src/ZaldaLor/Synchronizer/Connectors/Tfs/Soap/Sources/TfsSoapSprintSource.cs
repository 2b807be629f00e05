/*
 * Lists the area or iteration paths of a work item tracking project as allowed values for a tree
 * path field, reading them from the SOAP WorkItemStore. The public method finds the project by
 * GUID and picks the root node collection that matches the field. It then flattens that tree into
 * ValueWithLabel entries built from each node's Path.
 */
using ZaldaLor.Synchronizer.Connectors.Generic.Sources;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Sources
{
    public class TfsSoapSprintSource : ISprintSource
    {
        private readonly WorkItemStore workItemStore;

        public TfsSoapSprintSource(WorkItemStore workItemStore)
        {
            this.workItemStore = workItemStore ?? throw new ArgumentNullException(nameof(workItemStore));
        }

        public IEnumerable<ValueWithLabel> GetTreePathFieldAllowedValues(string projectId, string fieldName, SynchronizationProfile synchronizationProfile, CancellationToken cancellationToken)
        {
            var project = GetProject(projectId);
            return GetTreePathFieldAllowedValues(project, fieldName);
        }

        private Project GetProject(string projectId)
        {
            // projectId must be a Guid string; if no project in the store has that Guid, an
            // exception is thrown.
            var projectGuid = Guid.Parse(projectId);

            var project = workItemStore.Projects.Cast<Project>().FirstOrDefault(p => p.Guid.Equals(projectGuid));
            if (project == null)
            {
                throw new Exception("Unable to find project " + projectId);
            }

            return project;
        }

        private List<ValueWithLabel> GetTreePathFieldAllowedValues(Project project, string tfsFieldName)
        {
            NodeCollection nodeCollection;
            // Field names must match exactly; any field other than these two system tree path
            // fields is rejected with an exception.
            switch (tfsFieldName)
            {
                case "System.IterationPath":
                    nodeCollection = project.IterationRootNodes;
                    break;
                case "System.AreaPath":
                    nodeCollection = project.AreaRootNodes;
                    break;
                default:
                    throw new Exception("TreePath mapping is supported only for fields IterationPath and AreaPath");
            }

            return GetTreePathNodesRecursively(nodeCollection).Select(node => new ValueWithLabel(node.Path)).ToList();
        }

        /// <summary>
        /// Walks the tree depth-first in pre-order, so each node is followed by all of its
        /// descendants before its next sibling; roots A (children A1, A2) and B give A, A1, A2, B.
        /// </summary>
        private IEnumerable<Node> GetTreePathNodesRecursively(NodeCollection nodeCollection)
        {
            var result = new List<Node>();

            foreach (Node node in nodeCollection)
            {
                result.Add(node);
                result.AddRange(GetTreePathNodesRecursively(node.ChildNodes));
            }

            return result;
        }
    }
}
