/*
 * Declares management of scan configurations, which are looked up by Jira URL or by GUID, and of
 * the TFS repositories attached to them. It also declares queries that relate changesets to Jira
 * issues. GUIDs are typed as Guid in Add, Remove and GetIssuesForChangesets but as strings
 * elsewhere, so callers convert at those boundaries. Several members return dynamic, so the
 * compiler does not check the shape of their results.
 */
using ZaldaLor.Synchronizer.Domain.scan;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace ZaldaLor.Synchronizer.Services
{
    public interface ICheckinsScanningService
    {
        ICollection<JiraCheckinsScanConfig> GetAll();
        ICollection<TfsRepository> GetAllTfsRepositories(bool enabled, bool allRepositories);
        JiraCheckinsScanConfig FindForJiraUrl(string jiraUrl);
        JiraCheckinsScanConfig FindFor(string guid);
        Guid Add(JiraCheckinsScanConfig config);
        void Remove(Guid guid);
        void Update(string guid, JiraCheckinsScanConfig config, bool updateCrypto);
        TfsRepository GetTfsRepo(string scanConfigGuid, string repositoryGuid);
        void AddTfsRepo(string scanConfigGuid, TfsRepository repositoryData);
        void UpdateTfsRepo(string scanConfigGuid, string repositoryGuid, TfsRepository updateData);
        /// <summary>
        /// Besides the config, this takes only the raw HttpRequestBase, so the repository to delete
        /// has to be read from the request data.
        /// </summary>
        void DeleteTfsRepo(JiraCheckinsScanConfig config, HttpRequestBase request);
        dynamic TestTfsRepo(JiraCheckinsScanConfig config, HttpRequestBase request);
        dynamic TestTfsRepo(TfsRepository repo);
        void SetTfsRepoEnabled(JiraCheckinsScanConfig config, string guid, bool enabled);
        void ClearTfsRepo(JiraCheckinsScanConfig config, string guid);
        void MaybeRunAll();
        /// <summary>
        /// This overload takes the Jira URL and all issue keys in one string. The overload below
        /// takes an HttpRequestBase and an ICryptoService in their place.
        /// </summary>
        Task<dynamic> GetChangesetsForIssues(string jiraUrl, string issueKeys, bool onlyAssociatedThroughSyncedWorkItem, CancellationToken cancellationToken);
        dynamic GetRepositories(string jiraUrl);
        dynamic GetIssuesForChangesets(string jiraUrl, Guid repoGuid, string changeset);
        Task<dynamic> GetChangesetsForIssues(HttpRequestBase request, ICryptoService cryptoService, CancellationToken cancellationToken);
        Task<dynamic> GetChangesetsAssociatedForIssues(HttpRequestBase request, ICryptoService cryptoService, CancellationToken cancellationToken);
        dynamic TestConnectionFromJira(HttpRequestBase request, ICryptoService cryptoService);
        dynamic RescanRevision(HttpRequestBase request, ICryptoService cryptoService);
        void AddTfsRepoCopiedFrom(JiraCheckinsScanConfig config, Domain.Entity.SyncProfile syncProfile, bool isGit);
        void FetchCommitDetailsForAllRepositories();
    }
}
