namespace ZaldaLor.Synchronizer.Services.Selectors.IssueType
{
    using Newtonsoft.Json.Linq;
    using ZaldaLor.Synchronizer.Services.Selectors.RawData;

    /// <summary>
    /// Handles raw data for getting Jira issue type
    /// </summary> 
    public class JiraIssueTypeSelector : Selector<JiraIssueType>
    {
        /// <summary>
        /// Create a JiraIssueTypeSelector
        /// </summary>
        public JiraIssueTypeSelector(IFetchRawJiraData fetchRawJiraData) : base(fetchRawJiraData)
        {
        }

        /// <summary>
        /// Return a Jira issue type parsed out of json
        /// </summary>
        protected override JiraIssueType ExtractFromRawData(JContainer rawData)
        {
            // The number is cast to the enum unchecked; a missing or non-numeric "hierarchyLevel"
            // throws, which GetRawData does not catch.
            return new JiraIssueType(
                (JiraIssueTypeHierarchyLevel)int.Parse(rawData["hierarchyLevel"].Value<string>()));
        }
    }
}
