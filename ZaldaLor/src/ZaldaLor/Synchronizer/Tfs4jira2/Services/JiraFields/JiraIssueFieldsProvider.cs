/*
 * Walks issue-type JSON, reads each type's fields object, and either hands it to a subclass that
 * fills MappableFields or searches it for one text-type custom field. The map belongs to the
 * instance and nothing here clears it, so repeated ExtractFieldsFromIssueTypes calls add to the
 * same dictionary and return that same object. IsCustomField is the shared test used by both the
 * search and the custom-field subclass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Helpers;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraFields
{
    public abstract class JiraIssueFieldsProvider : IJiraIssueFieldsProvider
    {
        protected Dictionary<string, string> MappableFields = new Dictionary<string, string>();

        protected abstract void ExtractMappableFields(IJEnumerable<JToken> fields);

        public Dictionary<string, string> ExtractFieldsFromIssueTypes(IJEnumerable<JToken> issueTypes)
        {
            foreach (var item in issueTypes) {
                if (item != null) {
                    var fields = item["fields"];
                    ExtractMappableFields(fields);
                }
            }
            return MappableFields;
        }

        public KeyValuePair<string, string>? FindCustomFieldForSyncProfile(IJEnumerable<JToken> issueTypes,
            string syncProfileJiraTfsCustomFieldId)
        {
            foreach (var item in issueTypes) {
                if (item != null) {
                    var fields = item["fields"];

                    foreach (string fieldKey in fields.Select(field => ((JProperty)field).Name))
                    {
                        IJEnumerable<JToken> fieldVal = fields[fieldKey];
                        if (IsCustomField(fieldKey, fieldVal, syncProfileJiraTfsCustomFieldId))
                        {
                            // The first match across all issue types wins, and null is returned
                            // when nothing matches or every entry is null.
                            return new KeyValuePair<string, string>(fieldKey, fieldVal["name"].Value<string>());
                        }
                    }
                }
            }
            return null;
        }

        protected bool IsCustomField(string fieldKey, IJEnumerable<JToken> fieldToken, string customFieldKey)
        {
            bool hasName = fieldToken["name"] != null;
            // Matching is a prefix test, so when given a profile field id, any key beginning with
            // that id qualifies.
            bool hasCustomPrefix = fieldKey.StartsWith(customFieldKey);
            string customType = StringExtensions.NullableToString(fieldToken["schema"]["custom"]);
            // Only the text field and text area custom types count, compared case-insensitively.
            bool isContainType = "com.atlassian.jira.plugin.system.customfieldtypes:textfield".Equals(customType, StringComparison.OrdinalIgnoreCase) ||
                                 "com.atlassian.jira.plugin.system.customfieldtypes:textarea".Equals(customType, StringComparison.OrdinalIgnoreCase);

            return hasName && hasCustomPrefix && isContainType;
        }
    }
}
