/*
 * Reads the issuelinks array of a Jira issue token and turns each entry into a link model, and
 * adds or removes link models on an IJiraIssue. Each Jira link entry names only the other issue,
 * under outwardIssue or inwardIssue, so the current issue's key is filled in for the missing end.
 * GetIssueLinks keeps only link types mapped in the profile's first linking configuration, while
 * GetIssueLinksOfType filters by a given type id and by direction. Adding and removing go through
 * the issue's IssueLinks collection one link at a time.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster
{
    /// <summary>
    /// Used for creating links between issues and for removing them.
    /// </summary>
    public class JiraLinksCaster : IJiraLinksCaster
    {
        /// <summary>
        /// Used for filtering issue links.
        /// </summary>
        public enum LinkDirectionFilter
        {
            /// <summary>
            /// The values work as bit flags: Both is 3, so HasFlag(Forward) and HasFlag(Backward)
            /// are both true for it, and Outward and Inward are only aliases of Forward and
            /// Backward.
            /// </summary>
            Forward = 1,
            Backward = 2,
            Both = 3,
            Outward = Forward,
            Inward = Backward
        }

        private readonly SynchronizationProfile synchronizationProfile;

        public JiraLinksCaster(SynchronizationProfile synchronizationProfile)
        {
            this.synchronizationProfile = synchronizationProfile;
        }

        /// <summary>
        /// Returns collection of JIRA issue links that have configured mapping between JIRA links and TFS links.
        /// </summary>
        public IEnumerable<ItemsLink> GetIssueLinks(JToken issue)
        {
            var issueLinks = new List<ItemsLink>();

            var issueKey = issue["key"].Value<string>();

            // A missing issuelinks property gives an empty list rather than null.
            if (issue["fields"]["issuelinks"] == null)
            {
                return issueLinks;
            }

            foreach (var issueLinkJToken in issue["fields"]["issuelinks"])
            {
                var issueLinkModel = CreateItemsLinkModelFromIssueLinkJToken(issueKey, issueLinkJToken);

                // Links whose Jira type id has no configured mapping are dropped here.
                if (ContainsLinksMappingInConfiguration(issueLinkModel.JiraLinkType))
                {
                    issueLinks.Add(issueLinkModel);
                }
            }

            return issueLinks;
        }

        /// <summary>
        /// Returns collection of JIRA issue links that have jiraLinkType and are defined with backward or/and forward
        /// direction, depending on the value of linkDirectionFilter parameter.
        /// </summary>
        public IEnumerable<JiraIssueLink> GetIssueLinksOfType(JToken issue, int jiraLinkType, LinkDirectionFilter linkDirectionFilter = LinkDirectionFilter.Both)
        {
            var issueLinks = new List<JiraIssueLink>();
            string issueKey = issue["key"].Value<string>();

            if (issue["fields"]["issuelinks"] == null)
            {
                return issueLinks;
            }

            foreach (var issueLinkJToken in issue["fields"]["issuelinks"])
            {
                var issueLinkModel = CreateJiraIssueLinkFromIssueLinkJToken(issueKey, issueLinkJToken);
                // This is true when the current issue sits at the inward end, which happens when
                // the entry named an outwardIssue, because a missing end is filled with the
                // current key. Example: on issue A-1 with filter Inward, an entry with
                // outwardIssue A-2 has inward key A-1, so the flag is true, HasFlag(Forward) is
                // false, and the link is skipped.
                bool isOutwardIssue = string.Equals(issueLinkModel.InwardIssueKey, issueKey);

                if (issueLinkModel.TypeId == jiraLinkType)
                {
                    if (isOutwardIssue && !linkDirectionFilter.HasFlag(LinkDirectionFilter.Forward))
                    {
                        continue;
                    }

                    if (!isOutwardIssue && !linkDirectionFilter.HasFlag(LinkDirectionFilter.Backward))
                    {
                        continue;
                    }

                    issueLinks.Add(issueLinkModel);
                }
            }

            return issueLinks;
        }

        /// <summary>
        /// Adds TFS issue links to a JIRA issue.
        /// </summary>
        public IJiraIssue AddIssueLinks(IJiraIssue jiraIssueModel, IEnumerable<ItemsLink> itemsLinks, SynchronizationDirection synchronizationDirection)
        {
            foreach (var itemsLink in itemsLinks)
            {
                // The sync direction is passed along unchanged with every link.
                jiraIssueModel.IssueLinks.Add(itemsLink, synchronizationDirection);
            }

            return jiraIssueModel;
        }

        /// <summary>
        /// Removes TFS issue links from a JIRA issue.
        /// </summary>
        public IJiraIssue RemoveIssueLinks(IJiraIssue jiraIssueModel, IEnumerable<ItemsLink> itemsLinks)
        {
            foreach (var itemsLink in itemsLinks)
            {
                jiraIssueModel.IssueLinks.Remove(itemsLink);
            }

            return jiraIssueModel;
        }

        private ItemsLink CreateItemsLinkModelFromIssueLinkJToken(string currentIssueKey, JToken issueLinkJToken)
        {
            int id = issueLinkJToken["id"].Value<int>();
            int typeId = issueLinkJToken["type"]["id"].Value<int>();
            // The current key goes first when outwardIssue is present and second otherwise. For
            // issue A-1, an entry with outwardIssue A-2 gives (A-1, A-2), and one with inwardIssue
            // A-2 gives (A-2, A-1).
            bool isOutwardIssue = issueLinkJToken["outwardIssue"] != null;
            string otherIssueKey = isOutwardIssue
                                       ? issueLinkJToken["outwardIssue"]["key"].Value<string>()
                                       : issueLinkJToken["inwardIssue"]["key"].Value<string>();

            return new ItemsLink(
                id,
                isOutwardIssue ? currentIssueKey : otherIssueKey,
                isOutwardIssue ? otherIssueKey : currentIssueKey,
                typeId);
        }

        private JiraIssueLink CreateJiraIssueLinkFromIssueLinkJToken(string currentIssueKey, JToken issueLinkJToken)
        {
            int id = issueLinkJToken["id"].Value<int>();
            int typeId = issueLinkJToken["type"]["id"].Value<int>();
            // An absent end takes the current issue's key. On A-1, an entry with only outwardIssue
            // A-2 gives inward A-1 and outward A-2.
            string inwardIssueKey = issueLinkJToken["inwardIssue"]?.Value<string>("key") ?? currentIssueKey;
            string outwardIssueKey = issueLinkJToken["outwardIssue"]?.Value<string>("key") ?? currentIssueKey;

            return new JiraIssueLink(id, inwardIssueKey, outwardIssueKey, typeId);
        }

        private bool ContainsLinksMappingInConfiguration(int jiraLinkType)
        {
            // Only the first linking configuration is consulted; with no configurations, or no
            // mapping for the type, the result is false.
            var linksMap = synchronizationProfile.ItemsLinkingConfigurations.FirstOrDefault();
            var linksMapping = linksMap?.LinkTypesMappings.FirstOrDefault(linkTypesMapping =>
                linkTypesMapping.JiraLinkType.Equals(jiraLinkType));
            return linksMapping != null;
        }
    }
}
