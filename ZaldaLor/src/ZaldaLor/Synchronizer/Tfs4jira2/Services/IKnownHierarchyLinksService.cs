/*
 * Declares storage of known hierarchy links within a profile. Links are looked up by their child
 * side, given either as a Jira issue key or as a TFS integer id.
 */
using System.Transactions;
using log4net;
using LanguageExt;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Services.Jira;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira;
using SynchronizationProfile = ZaldaLor.Synchronizer.Domain.SynchronizationProfile;


namespace ZaldaLor.Synchronizer.Tfs4jira2.Services
{
    public interface IKnownHierarchyLinksService
    {
        /// <summary>
        /// Lookups return a LanguageExt Option, so an unknown child yields None rather than null.
        /// </summary>
        Option<KnownHierarchyLink> GetLinkByJiraChild(
            string childJiraIssueKey, SynchronizationProfile profile);

        Option<KnownHierarchyLink> GetLinkByTfsChild(int childTfsId, SynchronizationProfile profile);

        /// <summary>
        /// Save and Remove take the link itself, with no separate profile argument.
        /// </summary>
        void Save(KnownHierarchyLink knownHierarchyLink);

        void Remove(KnownHierarchyLink knownHierarchyLink);
    }
}
