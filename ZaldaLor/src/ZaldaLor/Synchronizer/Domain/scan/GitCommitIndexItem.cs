/*
 * Records one Git commit found while scanning a TFS repository, with a flag showing whether its
 * details have been fetched yet and whether it came from upward scanning.
 */
using System;

namespace ZaldaLor.Synchronizer.Domain.scan
{
    public class GitCommitIndexItem
    {
        public int Id { get; set; }

        public TfsRepository TfsRepository { get; set; }

        public string CommitId { get; set; }

        public string RepoId { get; set; }

        public Boolean CommitDetailsFetched { get; set; }

        public bool UpwardScanning { get; set; }

        public GitCommitIndexItem()
        {

        }


        public GitCommitIndexItem(TfsRepository tfsRepository, string gitRepoId, string commitId, bool upward)
        {
            this.TfsRepository = tfsRepository;
            CommitId = commitId;
            // A null gitRepoId falls back to the repository's GitRepoId; in that case a null
            // tfsRepository throws.
            RepoId = gitRepoId ?? this.TfsRepository.GitRepoId;
            //commit details not fetched yet, will be fetched separately
            CommitDetailsFetched = false;
            UpwardScanning = upward;
        }
    }
}
