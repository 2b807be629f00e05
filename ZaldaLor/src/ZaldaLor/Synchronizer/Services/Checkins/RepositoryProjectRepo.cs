/*
 * Stores the mapping from Git repository id to project name in the database. One call loads every
 * stored mapping into a lookup by repo id. It then adds rows for ids it has not seen and renames
 * projects whose name has changed. All changes are saved in one SaveChanges at the end.
 */
using System.Collections.Generic;
using System.Data.Entity.Migrations;
using System.Linq;
using Microsoft.VisualStudio.Services.Common;
using ZaldaLor.Synchronizer.Db;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.scan;
using ZaldaLor.Synchronizer.Models.Git;

namespace ZaldaLor.Synchronizer.Services.Checkins
{
    public class RepositoryProjectRepo : IRepositoryProjectRepo
    {
        public void SaveRepositoriesList(IList<Repository> repositories)
        {
            using (var context = DbContextProvider.GetContext())
            {
                var allRepos = context.RepositoryProject.ToList();
                var repositoryProjectByRepoId = new Dictionary<string, RepositoryProject>();
                // Dictionary.Add throws if two stored rows share a RepoId, so stored RepoIds must
                // be unique.
                allRepos.ForEach(project => { repositoryProjectByRepoId.Add(project.RepoId, project); });

                repositories.ForEach(repo =>
                {
                    AddEntityOrUpdateProjectNameIfNeeded(repositoryProjectByRepoId, repo, context);
                });
                context.SaveChanges();
            }
        }

        private void AddEntityOrUpdateProjectNameIfNeeded(Dictionary<string, RepositoryProject> repositoryProjectByRepoId, Repository repo, SynchronizerDbContext context)
        {
            // The new entity is not added to the lookup. Only rows loaded at the start take part
            // in the name comparison.
            if (!repositoryProjectByRepoId.ContainsKey(repo.Id))
            {
                context.RepositoryProject.Add(new RepositoryProject(repo.Id, repo.ProjectName));
                return;
            }

            // When the name is unchanged, nothing is marked, so no update is issued for that row.
            if (repositoryProjectByRepoId[repo.Id].ProjectName == repo.ProjectName)
            {
                return;
            }

            repositoryProjectByRepoId[repo.Id].ProjectName = repo.ProjectName;
            // The loaded entity is changed in place and then passed to AddOrUpdate, which keys on
            // that entity.
            context.RepositoryProject.AddOrUpdate(repositoryProjectByRepoId[repo.Id]);
        }
    }
}
