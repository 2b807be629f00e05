/*
 * Records a known parent-child link between two Jira issues and the matching TFS work items,
 * scoped to one sync profile. The five-argument constructor copies its arguments exactly as given
 * and checks nothing. The empty constructor leaves every property at its default. Indexes cover
 * the child issue key, the child work item id and the profile Guid.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZaldaLor.Synchronizer.Domain.Entity
{
    public class KnownHierarchyLink
    {
        public int Id { get; set; }

        /// <summary>
        /// Required with AllowEmptyStrings false rejects null or empty keys only when attribute
        /// validation runs, not in the constructor.
        /// </summary>
        [Required(AllowEmptyStrings = false)]
        [MaxLength(256)]
        [Index("IX_KnownHierarchyLink_Jira")]
        public string ChildJiraIssueKey { get; set; }

        [Required(AllowEmptyStrings = false)]
        [MaxLength(256)]
        public string ParentJiraIssueKey { get; set; }

        [Required]
        [Index("IX_KnownHierarchyLink_Tfs")]
        public int ChildTfsWorkItemId { get; set; }

        [Required]
        public int ParentTfsWorkItemId { get; set; }

        [Required]
        [Index("IX_FK_KHL_SyncProfileGuid")]
        public Guid SyncProfileGuid { get; set; }

        public KnownHierarchyLink(string childJiraIssueKey, string parentJiraIssueKey, int childTfsWorkItemId,
            int parentTfsWorkItemId, Guid syncProfileGuid)
        {
            ChildJiraIssueKey = childJiraIssueKey;
            ParentJiraIssueKey = parentJiraIssueKey;
            ChildTfsWorkItemId = childTfsWorkItemId;
            ParentTfsWorkItemId = parentTfsWorkItemId;
            SyncProfileGuid = syncProfileGuid;
        }

        /// <summary>
        /// Leaves the keys null and the ids at zero, which Required validation would reject for the
        /// keys.
        /// </summary>
        public KnownHierarchyLink()
        {
        }
    }
}
