/*
 * Lists the names of Server issue types whose subtask flag is true, by filtering the issue type
 * array at the root.
 */
using ZaldaLor.Synchronizer.Services.Selectors.RawData;

namespace ZaldaLor.Synchronizer.Services.Selectors.Meta.Server
{
    public class JiraServerSubtaskIssueTypesSelector : JiraIssueTypesSelector
    {
        protected override string JsonPath { get; } = "$.[?(@.subtask == true)].name";

        public JiraServerSubtaskIssueTypesSelector(IFetchRawJiraData fetchRawJiraData) : base(fetchRawJiraData)
        {
        }
    }
}
