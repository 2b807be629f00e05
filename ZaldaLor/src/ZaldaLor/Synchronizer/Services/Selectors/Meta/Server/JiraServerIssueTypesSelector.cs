/*
 * Lists the names of Server issue types that are not subtasks. In Server raw data the root is the
 * array of issue types itself.
 */
using ZaldaLor.Synchronizer.Services.Selectors.RawData;

namespace ZaldaLor.Synchronizer.Services.Selectors.Meta.Server
{
    public class JiraServerIssueTypesSelector : JiraIssueTypesSelector
    {
        protected override string JsonPath { get; } = "$.[?(@.subtask == false)].name";

        public JiraServerIssueTypesSelector(IFetchRawJiraData fetchRawJiraData) : base(fetchRawJiraData)
        {
        }
    }
}
