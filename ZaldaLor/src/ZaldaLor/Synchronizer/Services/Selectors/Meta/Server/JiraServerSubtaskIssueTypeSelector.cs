/*
 * Selects subtask issue-type names from a top-level array in the raw data; the base class builds
 * the metadata from them.
 */
using ZaldaLor.Synchronizer.Services.Selectors.RawData;

namespace ZaldaLor.Synchronizer.Services.Selectors.Meta.Server {
    public class JiraServerSubtaskIssueTypeSelector : JiraIssueTypeSelector {
        protected override string JsonPath => "$.[?(@.subtask == true)].name";

        public JiraServerSubtaskIssueTypeSelector(IFetchRawJiraData fetchRawJiraData) : base(fetchRawJiraData) { }
    }
}
