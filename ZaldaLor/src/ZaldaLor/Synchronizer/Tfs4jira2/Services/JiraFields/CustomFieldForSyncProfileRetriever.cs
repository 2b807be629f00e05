/*
 * Walks the create metadata of each given issue type and returns the id and name of the first text
 * or textarea custom field that matches the profile's field key, or null when none matches.
 */
using System.Collections.Generic;
using ZaldaLor.Synchronizer.Tfs4jira2.Models.Jira;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraFields
{
    public class CustomFieldForSyncProfileRetriever : ICustomFieldForSyncProfileRetriever
    {
        public KeyValuePair<string, string>? FindCustomFieldForSyncProfile(
            IEnumerable<JiraIssueCreateMeta> issueTypes,
            string syncProfileJiraTfsCustomFieldId)
        {
            foreach (var issueType in issueTypes)
            {
                foreach (var jiraIssueFieldCreateMeta in issueType.JiraIssueFieldCreateMetas)
                {
                    // Issue types and their fields are checked in order and the first match
                    // returns at once, so a field shared by several types comes from the earliest
                    // one.
                    if (jiraIssueFieldCreateMeta.IsTextOrTextareaCustomFieldWithSpecificFieldKey(syncProfileJiraTfsCustomFieldId))
                    {
                        return new KeyValuePair<string, string>(jiraIssueFieldCreateMeta.Id, jiraIssueFieldCreateMeta.Name);
                    }
                }
            }

            return null;
        }
    }
}
