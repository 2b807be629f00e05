/*
 * Entity row recording one issue key found in a scanned changeset, tied to its parent TfsChangeSet
 * and the repository's Guid. A composite index orders IssueKey first, then RepositoryGuid. Clone
 * copies the key data onto a new parent.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZaldaLor.Synchronizer.Domain.scan
{
    public class IssueHit
    {
        public IssueHit(string issueKey, Guid guid)
        {
            IssueKey = issueKey;
            RepositoryGuid = guid;
        }

        public IssueHit()
        {
        }

        public int Id { get; set; }

        /// <summary>
        /// Position 1 of the shared index name IX_IssueKey_Repo; RepositoryGuid below is position
        /// 2, so lookups by key alone can use the index.
        /// </summary>
        [Index("IX_IssueKey_Repo", 1)]
        [MaxLength(255)]
        [Required]
        public string IssueKey { get; set; }

        [Required]
        public virtual TfsChangeSet TfsChangeSet { get; set; }

        [Index("IX_IssueKey_Repo", 2)]
        [Required]
        public Guid RepositoryGuid { get; set; }

        /// <summary>
        /// Id is left at its default of zero, so the copy is a separate entity under newChangeSet
        /// rather than the same row.
        /// </summary>
        public IssueHit Clone(TfsChangeSet newChangeSet)
        {
            return new IssueHit
                   {
                       IssueKey = IssueKey,
                       TfsChangeSet = newChangeSet,
                       RepositoryGuid = RepositoryGuid
                   };
        }
    }
}
