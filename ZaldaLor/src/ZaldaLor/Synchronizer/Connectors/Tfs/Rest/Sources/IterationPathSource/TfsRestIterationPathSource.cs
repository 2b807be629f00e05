/*
 * Base class for sources that read an area or iteration classification tree and turn it into a
 * flat list of path values. Subclasses fetch the root node for a project and field. They pass it
 * to the protected overload, which walks the tree depth-first and cleans each node's path.
 * GetTreeStructureGroupeType maps the two supported field names to the structure group to request.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Helpers;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources.IterationPathSource
{
    using Generic.Sources;
    public abstract class TfsRestIterationPathSource : ISprintSource
    {
        /// <summary>
        /// Depth value made available to subclasses.
        /// </summary>
        protected const int DEPTH_OF_ITERATION_CHILDREN = 100;
        
        public abstract IEnumerable<ValueWithLabel> GetTreePathFieldAllowedValues(string projectId,
                                                                                  string fieldName,
                                                                                  SynchronizationProfile synchronizationProfile,
                                                                                  System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// The root node itself is never added; only its descendants are, in pre-order. For
        /// example, a root with child A, where A has child B, gives A's path first and then B's.
        /// </summary>
        protected IEnumerable<ValueWithLabel> GetTreePathFieldAllowedValues(WorkItemClassificationNode rootNode)
        {
            if (rootNode == null)
            {
                throw new ArgumentNullException(nameof(rootNode));
            }

            var pathNodes = new List<ValueWithLabel>();

            FillTreePathNodesRecursively(rootNode,
                                         pathNodes);
            return pathNodes;
        }

        /// <summary>
        /// Only the iteration and area path fields are accepted. Any other name throws.
        /// </summary>
        protected TreeStructureGroup GetTreeStructureGroupeType(string tfsFieldName)
        {
            switch (tfsFieldName)
            {
                case "System.IterationPath":
                    return TreeStructureGroup.Iterations;
                case "System.AreaPath":
                    return TreeStructureGroup.Areas;
                default:
                    throw new Exception("TreePath mapping is supported only for fields IterationPath and AreaPath");
            }
        }

        void FillTreePathNodesRecursively(WorkItemClassificationNode rootNode,
                                          List<ValueWithLabel> pathNodes)
        {
            // A node whose HasChildren is null or false is treated as a leaf, and its Children
            // list is never read.
            if (rootNode.HasChildren.HasValue)
            {
                if (rootNode.HasChildren.Value)
                {
                    foreach (WorkItemClassificationNode childNode in rootNode.Children)
                    {
                        var sanitizedNodeValue = SanitizePath(childNode);
                        pathNodes.Add(new ValueWithLabel(sanitizedNodeValue));
                        FillTreePathNodesRecursively(childNode,
                                                     pathNodes);
                    }
                }
            }
        }

        /// <summary>
        /// Picks "Iteration" for iteration nodes and "Area" for every other structure type. After
        /// TrimStartBackSlash, the first backslash followed by that word is removed. For example,
        /// "Proj\Iteration\Sprint 1" becomes "Proj\Sprint 1".
        /// </summary>
        static string SanitizePath(WorkItemClassificationNode node)
        {
            var classificationNodesType = node.StructureType == TreeNodeStructureType.Iteration ? "Iteration" : "Area";
            var pattern = @"\\(" + classificationNodesType + ")";
            var regex = new Regex(pattern);

            return regex.Replace(node.Path.TrimStartBackSlash(), "", 1);
        }
    }
}
