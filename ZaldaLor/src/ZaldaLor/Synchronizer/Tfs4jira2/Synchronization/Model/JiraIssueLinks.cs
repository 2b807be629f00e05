using System.Collections.Generic;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model
{
    /// <summary>
    /// Representation of the actions to be performed for a given Jira issue, in order to synchronize its links
    /// </summary>
    public class JiraIssueLinks
    {
        public JiraIssueLinks()
        {
            ToAdd = new List<JiraIssueLink>();
            ToRemove = new List<JiraIssueLink>();
        }

        /// <summary>
        /// List of Jira issue links that are not yet present and should be created in Jira
        /// </summary>
        public IList<JiraIssueLink> ToAdd;

        /// <summary>
        /// List of Jira issue links that are present and should be be removed in Jira
        /// </summary>
        public IList<JiraIssueLink> ToRemove;

        public void Add(JiraIssueLink jiraIssueLink)
        {
            if (ToAdd.Contains(jiraIssueLink))
            {
                return;
            }

            Log.Debug($"Adding Jira issue link {jiraIssueLink}, to list of links to create");
            ToAdd.Add(jiraIssueLink);
        }

        public void Add(ItemsLink itemsLink, SynchronizationDirection synchronizationDirection)
        {
            // The direction is flipped only for links marked inverted and only when writing from
            // TFS to Jira.
            bool invert = itemsLink.IsLinkDirectionInverted &&
                          synchronizationDirection == SynchronizationDirection.TfsToJira;
            Add(new JiraIssueLink(itemsLink, invert));
        }

        public void Remove(JiraIssueLink jiraIssueLink)
        {
            if (ToRemove.Contains(jiraIssueLink))
            {
                return;
            }

            Log.Debug($"Adding Jira issue link {jiraIssueLink}, to list of links to remove");
            ToRemove.Add(jiraIssueLink);
        }

        public void Remove(ItemsLink itemsLink)
        {
            // Both orientations are queued, because the direction of the link stored in Jira is
            // not known here.
            Remove(new JiraIssueLink(itemsLink));
            Remove(new JiraIssueLink(itemsLink, true));
        }

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(JiraIssueLinks));
    }
}
