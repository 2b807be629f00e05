/*
 * Contract for pulling Jira field keys and display names from issue-type JSON, either collecting
 * mappable fields or locating one field.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraFields
{
    public interface IJiraIssueFieldsProvider
    {
        Dictionary<string, string> ExtractFieldsFromIssueTypes(IJEnumerable<JToken> issueTypes);
        KeyValuePair<string, string>? FindCustomFieldForSyncProfile(IJEnumerable<JToken> issueTypes,
            string syncProfileJiraTfsCustomFieldId);
    }
}
