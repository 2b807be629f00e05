/*
 * Selects non-subtask issue-type names from a top-level array in the raw data, rather than from an
 * issueTypes property.
 */
using ZaldaLor.Synchronizer.Services.Selectors.RawData;

namespace ZaldaLor.Synchronizer.Services.Selectors.Meta.Server {
    public class JiraServerIssueTypeSelector : JiraIssueTypeSelector {
        protected override string JsonPath => "$.[?(@.subtask == false)].name";

        public JiraServerIssueTypeSelector(IFetchRawJiraData fetchRawJiraData) : base(fetchRawJiraData) { }
    }
}
