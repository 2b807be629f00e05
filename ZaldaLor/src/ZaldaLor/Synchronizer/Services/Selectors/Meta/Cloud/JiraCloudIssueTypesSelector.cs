/*
 * Lists the names of Cloud issue types that are not subtasks, by filtering the entries under
 * issueTypes on subtask being false.
 */
using ZaldaLor.Synchronizer.Services.Selectors.RawData;

namespace ZaldaLor.Synchronizer.Services.Selectors.Meta.Cloud
{
    public class JiraCloudIssueTypesSelector : JiraIssueTypesSelector
    {
        protected override string JsonPath { get; } = "$.issueTypes.[?(@.subtask == false)].name";

        public JiraCloudIssueTypesSelector(IFetchRawJiraData fetchRawJiraData) : base(fetchRawJiraData)
        {
        }
    }
}
