/*
 * Selects the names of non-subtask issue types from the issueTypes array in the raw data, and the
 * base class turns them into the allowed values.
 */
using ZaldaLor.Synchronizer.Services.Selectors.RawData;

namespace ZaldaLor.Synchronizer.Services.Selectors.Meta.Cloud {
    public class JiraCloudIssueTypeSelector : JiraIssueTypeSelector {
        protected override string JsonPath => "$.issueTypes.[?(@.subtask == false)].name";

        public JiraCloudIssueTypeSelector(IFetchRawJiraData fetchRawJiraData) : base(fetchRawJiraData) { }
    }
}
