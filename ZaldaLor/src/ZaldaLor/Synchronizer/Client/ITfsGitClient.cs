/*
 * Defines reads of Git data from a TFS server. These cover pushes within an optional date window,
 * the commits of one push, the details of one commit, the repository list, and the branches of
 * several repositories. Each read is keyed by a TfsRepository that holds the server address and
 * credentials, plus Git repository ids. The void UpdateRepositoryIdIfNotSet works only through the
 * TfsRepository it is given, filling in lookup fields on it rather than returning them. The two
 * FetchCommitDetails overloads take either a bare commit id or an existing Commit.
 */
using System;
using System.Collections.Generic;
using ZaldaLor.Synchronizer.Domain.scan;
using ZaldaLor.Synchronizer.Models.Git;

namespace ZaldaLor.Synchronizer.Client
{
    public interface ITfsGitClient
    {
        /// <summary>
        ///     Exception: HttpCommunicationException
        /// </summary>
        IEnumerable<Push> FetchPushesList(TfsRepository tfsRepository, string gitRepoId,
            DateTime? newerThan, DateTime? olderThan, int pushesLimit = int.MaxValue);

        /// <summary>
        ///     Exception: HttpCommunicationException
        /// </summary>
        IEnumerable<Commit> FetchPushCommits(TfsRepository tfsRepository, string gitRepoId, string pushId);

        /// <summary>
        ///     Exception: HttpCommunicationException
        /// </summary>
        Commit FetchCommitDetails(TfsRepository tfsRepository, string gitRepoId, string commitId);

        /// <summary>
        ///     Exception: HttpCommunicationException
        /// </summary>
        Commit FetchCommitDetails(TfsRepository tfsRepository, string gitRepoId, Commit commit);

        /// <summary>
        ///     Exception: HttpCommunicationException
        /// </summary>
        IEnumerable<Repository> FetchRepositories(TfsRepository tfsRepository);
        void UpdateRepositoryIdIfNotSet(TfsRepository tfsRepository);

        /// <summary>
        ///     Exception: HttpCommunicationException
        /// </summary>
        IEnumerable<Branch> FetchBranchList(TfsRepository tfsRepository, IEnumerable<string> gitRepoIds);
    }
}
