/*
 * Declares Jira issue type hierarchy levels and a factory that selects one issue type by id within
 * a profile.
 */
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Services.Selectors.IssueType
{
    /// <summary>
    /// Subtask is -1, other types are 0 and epics are 1.
    /// </summary>
    public enum JiraIssueTypeHierarchyLevel
    {
        Subtask = -1,
        Epic = 1,
        Other = 0
    }

    public interface IJiraIssueTypeSelectorFactory
    {
        ISelector<JiraIssueType> CreateJiraProjectSelector(SyncProfile syncProfile, string issueTypeId);
    }
}
