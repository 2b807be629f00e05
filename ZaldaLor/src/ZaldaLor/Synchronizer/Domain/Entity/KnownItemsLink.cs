/*
 * Stores a link that is already known between two Jira issues and two TFS work items, together
 * with both link types and the owning sync profile. It is built from an ItemsLink whose optional
 * issue keys and work item ids must all be present, or construction throws. Two composite indexes
 * cover the Jira triple (type, key 1, key 2) and the TFS triple (type, id 1, id 2). Equality
 * compares only Id.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using LanguageExt.UnsafeValueAccess;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Domain.Entity
{
    public class KnownItemsLink
    {
        public int Id { get; set; }

        /// <summary>
        /// Column 1 of the composite index IX_KnownItemsLink_Jira; the two issue keys fill
        /// positions 2 and 3.
        /// </summary>
        [Index("IX_KnownItemsLink_Jira", 1)]
        public int JiraLinkType { get; set; }

        [Index("IX_KnownItemsLink_Jira", 2)]
        [Required(AllowEmptyStrings = false)]
        [MaxLength(280)]
        public string JiraIssue1Key { get; set; }

        [Index("IX_KnownItemsLink_Jira", 3)]
        [Required(AllowEmptyStrings = false)]
        [MaxLength(280)]
        public string JiraIssue2Key { get; set; }

        [Index("IX_KnownItemsLink_TFS", 1)]
        [Required(AllowEmptyStrings = false)]
        [MaxLength(200)]
        public string TfsLinkType { get; set; }

        [Index("IX_KnownItemsLink_TFS", 2)]
        public int TfsWorkItem1Id { get; set; }

        [Index("IX_KnownItemsLink_TFS", 3)]
        public int TfsWorkItem2Id { get; set; }

        [Index("IX_FK_SyncProfileGuid")]
        public Guid SyncProfileGuid { get; set; }

        public KnownItemsLink()
        {
        }

        public KnownItemsLink(ItemsLink itemsLink, Guid syncProfileGuid)
        {
            // All four optional values are checked before any of them is unwrapped, so each
            // ValueUnsafe call below is reached only when a value is present. If even one is
            // missing, SynchronizationException is thrown with the whole link in the message.
            if (itemsLink.JiraIssue1Key.IsNone || itemsLink.JiraIssue2Key.IsNone || itemsLink.TfsWorkItem1Id.IsNone ||
                itemsLink.TfsWorkItem2Id.IsNone)
            {
                throw new SynchronizationException(
                    $"Cannot create KnownItemsLink instance because at least one of issue keys or work item ids is not present in {itemsLink}");
            }

            JiraIssue1Key = itemsLink.JiraIssue1Key.ValueUnsafe();
            JiraIssue2Key = itemsLink.JiraIssue2Key.ValueUnsafe();
            TfsWorkItem1Id = itemsLink.TfsWorkItem1Id.ValueUnsafe();
            TfsWorkItem2Id = itemsLink.TfsWorkItem2Id.ValueUnsafe();
            JiraLinkType = itemsLink.JiraLinkType;
            TfsLinkType = itemsLink.TfsLinkType;
            SyncProfileGuid = syncProfileGuid;
        }

        /// <summary>
        /// Equality uses Id alone. Two links that have not been saved and both have Id 0 compare
        /// equal even when their keys differ.
        /// </summary>
        public override bool Equals(object other)
        {
            if (other is KnownItemsLink knownItem)
            {
                return Id.Equals(knownItem.Id);
            }

            return false;
        }

        public override string ToString()
        {
            // Example: keys A-1 and A-2, ids 5 and 6, types 3 and "Related" print
            // KnownItemsLink["A-1/5"=(3/Related)=>"A-2/6"].
            return
                $"KnownItemsLink[\"{JiraIssue1Key}/{TfsWorkItem1Id}\"=({JiraLinkType}/{TfsLinkType})=>\"{JiraIssue2Key}/{TfsWorkItem2Id}\"]";
        }
    }
}
