/*
 * Declares how to read issue links out of a Jira issue JSON token, optionally filtered by link
 * type and direction, and how to add links to or remove links from an issue model. Both the add
 * and remove methods return an IJiraIssue.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster
{
    public interface IJiraLinksCaster
    {
        IEnumerable<ItemsLink> GetIssueLinks(JToken issue);

        IEnumerable<JiraIssueLink> GetIssueLinksOfType(JToken issue,
            int jiraLinkType,
            JiraLinksCaster.LinkDirectionFilter linkDirectionFilter);

        /// <summary>
        /// Only adding takes the synchronization direction; removal works from the links alone.
        /// </summary>
        IJiraIssue AddIssueLinks(
            IJiraIssue jiraIssueModel,
            IEnumerable<ItemsLink> itemsLinks,
            SynchronizationDirection synchronizationDirection);

        IJiraIssue RemoveIssueLinks(IJiraIssue jiraIssueModel,
            IEnumerable<ItemsLink> itemsLinks);
    }
}
