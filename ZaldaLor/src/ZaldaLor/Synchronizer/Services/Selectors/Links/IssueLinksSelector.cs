/*
 * Turns the link-type endpoint response into a list of link types. Each entry's numeric id, inward
 * label and outward label become one list item.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Services.Selectors.RawData;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira;

namespace ZaldaLor.Synchronizer.Services.Selectors.Links
{
    /// <summary>
    /// Selects Jira issue link types
    /// </summary>
    public class IssueLinksSelector : Selector<IList<JiraSource.JiraLinkTypeWithLabels>>
    {
        public IssueLinksSelector(IFetchRawJiraData fetchRawJiraData)
            : base(fetchRawJiraData)
        {
        }

        /// <summary>
        /// Extracts issue link types from raw meta
        /// </summary>
        /// <param name="rawData">Raw meta</param>
        /// <returns>Issue link types</returns>
        protected override IList<JiraSource.JiraLinkTypeWithLabels> ExtractFromRawData(JContainer rawData)
        {
            // Nothing is caught here, so a missing "issueLinkTypes" array or field reaches the
            // caller of Select as an exception. ToList runs the mapping at once, inward to LabelA
            // and outward to LabelB.
            return rawData["issueLinkTypes"].Select(issueLinkType =>
                new JiraSource.JiraLinkTypeWithLabels
                {
                    JiraLinkType = issueLinkType["id"].Value<int>(),
                    LabelA = issueLinkType["inward"].Value<string>(),
                    LabelB = issueLinkType["outward"].Value<string>()
                }).ToList();
        }
    }
}
