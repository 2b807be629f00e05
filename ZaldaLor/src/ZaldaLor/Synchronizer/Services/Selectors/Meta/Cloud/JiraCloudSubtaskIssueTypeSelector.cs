/*
 * Selects the names of issue types flagged as subtasks from the raw data's issueTypes array, and
 * the base class sorts and wraps them as allowed values.
 */
using ZaldaLor.Synchronizer.Services.Selectors.RawData;

namespace ZaldaLor.Synchronizer.Services.Selectors.Meta.Cloud {
    public class JiraCloudSubtaskIssueTypeSelector : JiraIssueTypeSelector {
        protected override string JsonPath => "$.issueTypes.[?(@.subtask == true)].name";

        public JiraCloudSubtaskIssueTypeSelector(IFetchRawJiraData fetchRawJiraData) : base(fetchRawJiraData) { }
    }
}
