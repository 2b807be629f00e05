namespace ZaldaLor.Synchronizer.Services.Selectors.IssueType
{
    using LanguageExt;
    using Newtonsoft.Json.Linq;

    ///<summary>
    /// Hold data about jira issue type
    /// </summary>
    public class JiraIssueType
    {
        /// <summary>
        /// Create a Jira Issue type
        /// </summary>
        /// <param name="jiraIssueTypeHierarchyLevel">Issue type hierarchy level</param>
        public JiraIssueType(JiraIssueTypeHierarchyLevel jiraIssueTypeHierarchyLevel)
        {
            // The level is stored as the enum cast from the reply, so values with no named member
            // can appear here.
            this.JiraIssueTypeHierarchyLevel = jiraIssueTypeHierarchyLevel;
        }

        /// <summary>
        /// Jira issue type hierarchy level
        /// </summary>
        public JiraIssueTypeHierarchyLevel JiraIssueTypeHierarchyLevel { get; }
    }
}
