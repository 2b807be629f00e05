/*
 * Reports whether a Jira issue type in a sync profile sits at the epic hierarchy level. It builds
 * a project issue type selector for the type id and compares the selected type's level to Epic.
 */
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services.Selectors.IssueType;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira.Hierarchy
{
    public class JiraEpicChecker : IJiraEpicChecker
    {
        private readonly IJiraIssueTypeSelectorFactory jiraIssueTypeSelectorFactory;

        public JiraEpicChecker(IJiraIssueTypeSelectorFactory jiraIssueTypeSelectorFactory)
        {
            this.jiraIssueTypeSelectorFactory = jiraIssueTypeSelectorFactory;
        }

        public bool IsIssueEpic(SyncProfile syncProfile, string issueTypeId)
        {
            return jiraIssueTypeSelectorFactory.CreateJiraProjectSelector(syncProfile, issueTypeId).Select().JiraIssueTypeHierarchyLevel == JiraIssueTypeHierarchyLevel.Epic;
        }
    }
}
