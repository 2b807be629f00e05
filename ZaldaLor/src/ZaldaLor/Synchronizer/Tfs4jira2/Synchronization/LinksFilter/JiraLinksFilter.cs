/*
 * Keeps only the links of one Jira issue that should be synchronized. A link stays when its other
 * end is in the same project as the issue, judged by the key prefix before the first '-'. It must
 * also not be a hierarchy link while hierarchy sync is on. The profile given at construction
 * drives the hierarchy test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.LinksFilter
{
    public class JiraLinksFilter
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(JiraLinksFilter));

        private readonly SynchronizationProfile synchronizationProfile;

        public JiraLinksFilter(SynchronizationProfile synchronizationProfile)
        {
            this.synchronizationProfile = synchronizationProfile;
        }

        public JiraLinksFilter() { }

        /// <summary>
        /// Each link's other end is found from the issue's "key". OtherEndOfJiraLink throws
        /// ArgumentException when that key is on neither end, so every link passed in must touch
        /// this issue.
        /// </summary>
        public IList<ItemsLink> Filter(JToken issue, IEnumerable<ItemsLink> links)
        {
            return links.Select(link => new {
                link = link,
                otherIssueKey = link.OtherEndOfJiraLink(issue["key"].Value<string>())
            }).Where(tuple => AreFromTheSameProject(tuple.otherIssueKey, issue["key"].Value<string>(), tuple.link))
            .Where(tuple => !IsUsedByHierarchy(tuple.link))
            .Select(tuple => tuple.link)
            .ToList();
        }

        public bool IsUsedByHierarchy(ItemsLink link)
        {
            if (!synchronizationProfile.HierarchySyncIsOn)
            {
                return false;
            }
            return synchronizationProfile.HierarchyJiraLinkType == link.JiraLinkType
                || "System.LinkTypes.Hierarchy" == link.TfsLinkType;
        }

        /// <summary>
        /// Only the text before the first '-' is compared, ordinally. "ABC-12" and "ABC-7" both
        /// give "ABC" and match, while "ABC-12" and "abc-7" do not. A key with no '-' is compared
        /// whole.
        /// </summary>
        public bool AreFromTheSameProject(string issue1Key, string issue2Key, ItemsLink link)
        {
            if (String.Compare(issue1Key.Split('-').First(), issue2Key.Split('-').First(), StringComparison.Ordinal) != 0)
            {
                Log.Debug($"Skipping link {link} because issues #{issue1Key} and #{issue2Key} are form different projects");
                return false;
            }
            return true;
        }
    }
}
