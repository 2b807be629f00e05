/*
 * Lists the names of Cloud issue types whose subtask flag is true, by filtering the entries under
 * the issueTypes array.
 */
using ZaldaLor.Synchronizer.Services.Selectors.RawData;

namespace ZaldaLor.Synchronizer.Services.Selectors.Meta.Cloud
{
    public class JiraCloudSubtaskIssueTypesSelector : JiraIssueTypesSelector
    {
        protected override string JsonPath { get; } = "$.issueTypes.[?(@.subtask == true)].name";

        public JiraCloudSubtaskIssueTypesSelector(IFetchRawJiraData fetchRawJiraData) : base(fetchRawJiraData)
        {
        }
    }
}
