/*
 * Entity row recording one project key derived from issue keys in a scanned changeset, linked to
 * its parent TfsChangeSet and the repository's Guid. Clone copies the key and repository onto a
 * new parent.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace ZaldaLor.Synchronizer.Domain.scan
{
    public class ProjectHit
    {
        public ProjectHit(string key, Guid guid)
        {
            ProjectKey = key;
            RepositoryGuid = guid;
        }

        public ProjectHit()
        {
        }

        public int Id { get; set; }

        [MaxLength(256)]
        public string ProjectKey { get; set; }

        public virtual TfsChangeSet TfsChangeSet { get; set; }

        public Guid RepositoryGuid { get; set; }

        /// <summary>
        /// Id stays zero on the copy, so it is a new row belonging to newChangeSet.
        /// </summary>
        public ProjectHit Clone(TfsChangeSet newChangeSet)
        {
            return new ProjectHit
                   {
                       ProjectKey = ProjectKey,
                       TfsChangeSet = newChangeSet,
                       RepositoryGuid = RepositoryGuid
                   };
        }
    }
}
