/*
 * Collects text-type custom fields whose keys start with customfield_ into the key-to-name map
 * inherited from the base provider.
 */
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraFields
{
    public class IssueCustomFieldsProvider : JiraIssueFieldsProvider
    {
        private const string CUSTOM_FIELD_KEY_PREFIX = "customfield_";

        protected override void ExtractMappableFields(IJEnumerable<JToken> fields)
        {
            foreach (var fieldKey in fields.Select(field => ((JProperty) field).Name))
            {
                IJEnumerable<JToken> fieldVal = fields[fieldKey];

                // Fields failing the name, prefix or text-type check are skipped, and a key seen
                // again under another issue type overwrites its earlier name.
                if (IsCustomField(fieldKey, fieldVal, CUSTOM_FIELD_KEY_PREFIX))
                {
                    string fieldName = fieldVal["name"].Value<string>();
                    MappableFields[fieldKey] = fieldName;
                }
            }
        }
    }
}
