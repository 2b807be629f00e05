/*
 * Holds shared filtering for link-type sources that receive relation types from the REST API. Each
 * search keeps only types whose "usage" attribute is the work-item-link marker, wraps them, groups
 * them by reference name, and keeps the groups that pass a shape test. The results are lazy LINQ
 * sequences, so filtering runs only when a caller enumerates them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LanguageExt;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models.Links;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources.Links;
using ZaldaLor.Synchronizer.Models.Tfs;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources.Links
{
    public abstract class TfsRestLinkTypesSource : ITfsLinkTypesSource
    {
        private const string LINK_USAGE = "workItemLink";
        public abstract IEnumerable<ITfsWorkItemLinkType> GetLinkTypesForSubtasks(CancellationToken cancellationToken);

        /// <summary>
        /// Keeps subtask link types whose reference name appears exactly twice. Only the count is
        /// checked, not that one entry is forward and one reverse.
        /// </summary>
        protected IEnumerable<ITfsWorkItemLinkType> SearchLinkTypesForSubtasks(IEnumerable<WorkItemRelationType> relationTypes)
        {
            return relationTypes
                        .Filter(IsWorkItemLinkType)
                        .Select(linkType => new TfsWorkItemRelationType(linkType))
                        .Where(linkType => linkType.IsSubtaskLinkType)
                        .GroupBy(type => type.ReferenceName)
                        .Filter(group => group.Count() == 2)
                        .Select(group => new TfsRestWorkItemLinkType(group));
        }

        protected IEnumerable<TfsWorkItemRelationType> SearchForWorkItemLinkTypes(IEnumerable<WorkItemRelationType> relationTypes)
        {
            return relationTypes
                        .Filter(IsWorkItemLinkType)
                        .Select(linkType => new TfsWorkItemRelationType(linkType));
        }

        /// <summary>
        /// Turns each valid group into a label triple of reference name, reverse end name and
        /// forward end name.
        /// </summary>
        protected IEnumerable<TfsLinkTypeWithLabels> SearchAvailableItemsLinkTypes(IEnumerable<WorkItemRelationType> relationTypes)
        {
            return SearchForWorkItemLinkTypes(relationTypes)
                        .GroupBy(type => type.ReferenceName)
                        .Filter(IsGroupOfValidLinks)
                        .Select(group => new TfsRestWorkItemLinkType(group))
                        .Select(workItemLinkType => new TfsLinkTypeWithLabels(workItemLinkType.ReferenceName, workItemLinkType.ReversedEndName, workItemLinkType.ForwardEndName));
        }

        /// <summary>
        /// Accepts a two-entry group with a forward and a reverse end, or a single entry with
        /// network topology. A group of three entries matches neither test and is dropped.
        /// </summary>
        private static bool IsGroupOfValidLinks(IGrouping<string, TfsWorkItemRelationType> group)
        {
            return GroupContainsForwardAndReversedEnd(group)
                   || GroupOfOneMemberThatHasNetworkTopology(group);
        }

        /// <summary>
        /// Example: entries {forward, reverse} pass, while {forward, forward} fail because no entry
        /// is non-forward.
        /// </summary>
        private static bool GroupContainsForwardAndReversedEnd(IGrouping<string, TfsWorkItemRelationType> group)
        {
            if (group.Count() == 2)
            {
                bool isForward = group.Any(relationType => relationType.IsForward);
                if (isForward)
                    return group.Any(relationType => !relationType.IsForward);
            }

            return false;
        }

        private static bool GroupOfOneMemberThatHasNetworkTopology(IGrouping<string, TfsWorkItemRelationType> group)
        {
            if (group.Count() == 1)
            {
                return group.Any(relationType => relationType.HasNetworkTopology);
            }
            
            return false;
        }

        /// <summary>
        /// The comparison ignores case, so "WorkItemLink" also matches.
        /// </summary>
        private static bool IsWorkItemLinkType(WorkItemRelationType linkType)
        {
            return LINK_USAGE.Equals(linkType.Attributes["usage"].ToString(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
