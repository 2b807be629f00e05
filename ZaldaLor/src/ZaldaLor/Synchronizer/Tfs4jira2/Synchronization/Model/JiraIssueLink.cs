/*
 * Represents one Jira link between two issues by its id, link type, and inward and outward issue
 * keys. It is built directly or from an ItemsLink, optionally with the two keys swapped. Equality
 * matches on a non-zero link id, or else on type and both keys. JiraIssueLinks relies on that
 * equality to avoid queuing duplicates.
 */
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Extensions;
using System;

using System.Linq;
using static LanguageExt.UnsafeValueAccess.UnsafeValueAccessExtensions;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model
{
    /// <summary>
    /// Representation of a Jira link between two issues
    /// </summary>
    public class JiraIssueLink
    {
        public JiraIssueLink(int linkId, string inwardIssueKey, string outwardIssueKey, int typeId)
        {
            this.LinkId = linkId;
            this.InwardIssueKey = inwardIssueKey;
            this.OutwardIssueKey = outwardIssueKey;
            this.TypeId = typeId;
        }
        
        /// <summary>
        /// Both Jira keys of the ItemsLink must be set or a SynchronizationException is thrown.
        /// With invert, key 2 becomes inward and key 1 outward. Example: keys A-1/A-2 give A-2 →
        /// A-1.
        /// </summary>
        public JiraIssueLink(ItemsLink itemsLink, bool invert = false)
        {
            if (itemsLink.JiraIssue1Key.IsNone
                || itemsLink.JiraIssue2Key.IsNone)
            {
                var exceptionMessage = $"Error creating JiraIssueLink object from ItemsLink: {itemsLink}" +
                    " because at least one issue key is not set";
                throw new SynchronizationException(exceptionMessage);
            }
            this.LinkId = itemsLink.JiraLinkId;
            this.TypeId = itemsLink.JiraLinkType;

            this.InwardIssueKey = invert ? itemsLink.JiraIssue2Key.ValueUnsafe()
                : itemsLink.JiraIssue1Key.ValueUnsafe();
            this.OutwardIssueKey = invert ? itemsLink.JiraIssue1Key.ValueUnsafe()
                : itemsLink.JiraIssue2Key.ValueUnsafe();
        }

        public int LinkId;
        /// <summary>
        /// Issue that is the entry-point for the link
        /// </summary>
        public string InwardIssueKey;
        /// <summary>
        /// Issue that follows the InwardIssue
        /// </summary>
        public string OutwardIssueKey;
        /// <summary>
        /// Type of the link, known to the Jira instance
        /// </summary>
        public int TypeId;

        public override string ToString()
        {
            // Example: JiraIssueLink[id:0 "A-1"=10=>"A-2"].
            return $"JiraIssueLink[id:{LinkId} \"{InwardIssueKey}\"={TypeId}=>\"{OutwardIssueKey}\"]";
        }
        public override bool Equals(object obj)
        {
            return Equals(obj as JiraIssueLink);
        }

        private bool Equals(JiraIssueLink other)
        {
            if (other == null)
            {
                return false;
            }

            // Id 0 marks a link not yet created in Jira, so two such links never match by id and
            // fall through to the comparison below.
            if (LinkId != 0
                && LinkId == other.LinkId)
            {
                return true;
            }

            // Example: (5,"A","B",10) and (0,"A","B",10) differ by id yet are equal here, while
            // (0,"A","B",10) and (0,"B","A",10) are not, because direction matters.
            return TypeId == other.TypeId
                           && string.Equals(InwardIssueKey, other.InwardIssueKey)
                           && string.Equals(OutwardIssueKey, other.OutwardIssueKey);
        }
    }
}
