/*
 * Refreshes the stored repo-to-project-name mappings from every TFS repository returned by the
 * checkins scanning service. Repositories that share a Git collection are reduced to the first
 * one. The Git repositories of each remaining repository are fetched from TFS and saved, with one
 * save call per TFS repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Domain.scan;

namespace ZaldaLor.Synchronizer.Services.Checkins
{
    public class RepositoryProjectService
    {
        private readonly ICheckinsScanningService checkinsScanningService;
        private readonly ITfsGitClient tfsGitClient;
        private readonly IRepositoryProjectRepo repositoryProjectRepo;

        public RepositoryProjectService(ICheckinsScanningService checkinsScanningService, ITfsGitClient tfsGitClient, IRepositoryProjectRepo repositoryProjectRepo)
        {
            this.checkinsScanningService = checkinsScanningService ?? throw new ArgumentNullException(nameof(checkinsScanningService));
            this.tfsGitClient = tfsGitClient ?? throw new ArgumentNullException(nameof(tfsGitClient));
            this.repositoryProjectRepo = repositoryProjectRepo ?? throw new ArgumentNullException(nameof(repositoryProjectRepo));
        }

        public void FetchAllGitReposWithProjectsNamesAndSave()
        {
            // Both flags of GetAllTfsRepositories are passed as true.
            var repoTfs = GetTfsRepositoriesWithAllProjectsOptionChecked();
            var uniqueTfs = FilterOutTfsRepositoriesWithDuplicatedGitCollections(repoTfs);
            foreach (var tfs in uniqueTfs)
            {
                var repos = tfsGitClient.FetchRepositories(tfs).ToList();
                // Each call to SaveRepositoriesList opens its own database context and saves on
                // its own, so the repositories saved before a failure stay saved.
                repositoryProjectRepo.SaveRepositoriesList(repos);
            }
        }

        private IList<TfsRepository> GetTfsRepositoriesWithAllProjectsOptionChecked()
        {
            return checkinsScanningService.GetAllTfsRepositories(true, true).ToList();
        }

        /// <summary>
        /// Keeps the first repository for each GitRepoCollection in input order, so a collection is
        /// not fetched twice. The comparison of collection values is exact.
        /// </summary>
        private IList<TfsRepository> FilterOutTfsRepositoriesWithDuplicatedGitCollections(IList<TfsRepository> tfsRepositories)
        {
            var uniqueGitCollections = new System.Collections.Generic.HashSet<string>();
            return tfsRepositories.Where(repo =>
            {
                // HashSet<string> accepts null, so repositories with no collection value are also
                // reduced to the first one.
                if (uniqueGitCollections.Contains(repo.GitRepoCollection))
                {
                    return false;
                }

                uniqueGitCollections.Add(repo.GitRepoCollection);
                return true;
            }).ToList();
        }
    }
}
