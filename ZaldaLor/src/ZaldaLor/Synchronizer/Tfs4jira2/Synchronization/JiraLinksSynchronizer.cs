/*
 * Applies merged link changes to one Jira issue and then records them in the store of known links.
 * UpdateIssueLinks removes links on the issue model through the caster, then adds links the same
 * way, then saves the issue through the Jira sink. Only after the save does it update the stored
 * links, removing by Jira part first and adding second, all under the profile given at
 * construction.
 */
using log4net;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Mergerer;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sink;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization
{
    public class JiraLinksSynchronizer
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(JiraLinksSynchronizer));
        
        private readonly JiraSink jiraSink;
        private readonly KnownItemsLinksService knownItemsLinksService;
        private readonly IJiraLinksCaster jiraLinksCaster;
        private readonly SynchronizationProfile synchronizationProfile;

        /// <summary>
        /// This constructor leaves all four dependencies null. Calling the base UpdateIssueLinks on
        /// such an instance throws NullReferenceException at the first caster call.
        /// </summary>
        public JiraLinksSynchronizer()
        {
            
        }

        public JiraLinksSynchronizer(JiraSink jiraSink, KnownItemsLinksService knownItemsLinksService, IJiraLinksCaster jiraLinksCaster, SynchronizationProfile synchronizationProfile)
        {
            this.jiraSink = jiraSink;
            this.knownItemsLinksService = knownItemsLinksService;
            this.jiraLinksCaster = jiraLinksCaster;
            this.synchronizationProfile = synchronizationProfile;
        }

        public virtual void UpdateIssueLinks(IJiraIssue jiraIssueModel, ItemsLinksMergerer.MergedItemsLinks mergedItemsLinks, SynchronizationDirection synchronizationDirection)
        {
            Log.Debug($"Trying to update Jira issue {jiraIssueModel} links");

            // Each caster call returns the model to use next, so the reassignments must stay. The
            // additions work on the model as it is after removals.
            jiraIssueModel = jiraLinksCaster.RemoveIssueLinks(jiraIssueModel, mergedItemsLinks.ItemsLinksToRemoveFromJira);
            jiraIssueModel = jiraLinksCaster.AddIssueLinks(jiraIssueModel, mergedItemsLinks.ItemsLinksToCreateInJira, synchronizationDirection);

            // The save comes before the stored-link updates, so if it throws, the known links in
            // the store stay as they were.
            jiraSink.SaveJiraIssue(jiraIssueModel);
            
            knownItemsLinksService.RemoveItemsLinksFromDbByJiraPart(mergedItemsLinks.ItemsLinksToRemoveFromJira,
                synchronizationProfile);
            knownItemsLinksService.AddItemsLinksIntoDb(mergedItemsLinks.ItemsLinksToCreateInJira, synchronizationProfile);

            Log.Info($"Links of issue {jiraIssueModel} updated");
        }
    }
}
