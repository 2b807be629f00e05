/*
 * Returns the fetched issue JSON unchanged, so callers of Select get the whole raw response and
 * read the fields they need themselves.
 */
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Services.Selectors.RawData;

namespace ZaldaLor.Synchronizer.Services.Selectors.Issue
{
    public class JiraIssueSelector : Selector<JToken>
    {
        public JiraIssueSelector(IFetchRawJiraData fetchRawJiraData)
            : base(fetchRawJiraData)
        {
        }

        protected override JToken ExtractFromRawData(JContainer rawData)
        {
            return rawData;
        }
    }
}
