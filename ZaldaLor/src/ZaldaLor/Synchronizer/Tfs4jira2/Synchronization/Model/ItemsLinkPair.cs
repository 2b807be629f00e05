/*
 * Decides whether two ItemsLink objects describe the same link. The Jira link types must be equal
 * and nonzero. TFS network links are then matched in either end order, and other links end by end,
 * swapped when link1 is inverted. Finally each end must be identified by a key or an id on both
 * links. An end left None on either link is ignored by the comparisons rather than counted as a
 * mismatch.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model
{
    public class ItemsLinkPair
    {
        private readonly ItemsLink link1;
        private readonly ItemsLink link2;

        private bool WorkItem1IsSet => link1.TfsWorkItem1Id.IsSome && link2.TfsWorkItem1Id.IsSome;
        private bool WorkItem2IsSet => link1.TfsWorkItem2Id.IsSome && link2.TfsWorkItem2Id.IsSome;

        private bool Issue1IsSet => link1.JiraIssue1Key.IsSome && link2.JiraIssue1Key.IsSome;
        private bool Issue2IsSet => link1.JiraIssue2Key.IsSome && link2.JiraIssue2Key.IsSome;

        /// <summary>
        /// Only link1's IsLinkDirectionInverted is read; when it is set, link1's first key is
        /// compared with link2's second. For example, link1 A→B inverted and link2 B→A give A
        /// against A and B against B, so neither property is true.
        /// </summary>
        private bool Issue1KeysNotEqual => Issue1IsSet && ((!link1.JiraIssue1Key.Equals(link2.JiraIssue1Key) && !link1.IsLinkDirectionInverted) || (!link1.JiraIssue1Key.Equals(link2.JiraIssue2Key) && link1.IsLinkDirectionInverted));
        private bool Issue2KeysNotEqual => Issue2IsSet && ((!link1.JiraIssue2Key.Equals(link2.JiraIssue2Key) && !link1.IsLinkDirectionInverted) || (!link1.JiraIssue2Key.Equals(link2.JiraIssue1Key) && link1.IsLinkDirectionInverted));

        private bool WorkItem1IdsNotEqual => WorkItem1IsSet && ((!link1.TfsWorkItem1Id.Equals(link2.TfsWorkItem1Id) && !link1.IsLinkDirectionInverted) || (!link1.TfsWorkItem1Id.Equals(link2.TfsWorkItem2Id) && link1.IsLinkDirectionInverted));
        private bool WorkItem2IdsNotEqual => WorkItem2IsSet && ((!link1.TfsWorkItem2Id.Equals(link2.TfsWorkItem2Id) && !link1.IsLinkDirectionInverted) || (!link1.TfsWorkItem2Id.Equals(link2.TfsWorkItem1Id) && link1.IsLinkDirectionInverted));

        public ItemsLinkPair(ItemsLink link1, ItemsLink link2)
        {
            this.link1 = link1;
            this.link2 = link2;
        }

        public bool DoHaveTheSameType() => link1.JiraLinkType == link2.JiraLinkType && link1.JiraLinkType != 0;

        public bool OneOfThemIsTfsNetworkLink() => link1.IsTfsNetworkLinkType || link2.IsTfsNetworkLinkType;

        /// <summary>
        /// Each end of link1 must appear among link2's ends, in either order. Ids 5,7 against 7,5
        /// match; 5,7 against 5,9 do not.
        /// </summary>
        private bool IsMatchBetweenWorkItems() =>
            (link1.TfsWorkItem1Id.Equals(link2.TfsWorkItem1Id) || link1.TfsWorkItem1Id.Equals(link2.TfsWorkItem2Id)) &&
            (link1.TfsWorkItem2Id.Equals(link2.TfsWorkItem1Id) || link1.TfsWorkItem2Id.Equals(link2.TfsWorkItem2Id));

        private bool IsMatchBetweenIssues() =>
            (link1.JiraIssue1Key.Equals(link2.JiraIssue1Key) || link1.JiraIssue1Key.Equals(link2.JiraIssue2Key)) &&
            (link1.JiraIssue2Key.Equals(link2.JiraIssue2Key) || link1.JiraIssue2Key.Equals(link2.JiraIssue1Key));

        public bool AreEqual()
        {
            if (!DoHaveTheSameType())
            {
                return false;
            }

            if (OneOfThemIsTfsNetworkLink())
            {
                // For TFS Network links, if both IDs or keys are set, test accordingly;
                // we can't test for inequality, as TFS sometimes sets both relation ends
                // to the same work item, which would be wrong; that's why we test for
                // skipping links that do not have a direct match first
                if (WorkItem1IsSet && WorkItem2IsSet && !IsMatchBetweenWorkItems())
                {
                    return false;
                }
                if (Issue1IsSet && Issue2IsSet && !IsMatchBetweenIssues())
                {
                    return false;
                }
            }
            else if (new List<bool> { Issue1KeysNotEqual, Issue2KeysNotEqual, WorkItem1IdsNotEqual, WorkItem2IdsNotEqual }.Contains(true))
            {
                return false;
            }

            // With no comparable key or id on an end, nothing has shown the links to be equal, so
            // they are not. For instance, a Jira-only link against a TFS-only link fails here.
            if (!Issue1IsSet && !WorkItem1IsSet)
            {
                return false;
            }

            if (!Issue2IsSet && !WorkItem2IsSet)
            {
                return false;
            }

            return true;
        }
    }
}
