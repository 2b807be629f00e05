/*
 * Classifies Jira field metadata tokens. A field counts as custom here only when it has a name,
 * its key starts with customfield_, and its schema's custom type is the textfield or textarea
 * plugin, compared without regard to case.
 */
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Helpers;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraFields
{
    public static class JiraFieldExtensions
    {
        private const string CUSTOM_FIELD_KEY_PREFIX = "customfield_";
        public static bool IsCustomField(this IJEnumerable<JToken> fieldToken, string fieldKey)
        {
            bool isNotAdditionalInfoField = fieldToken["name"] != null;
            bool hasCustomFieldKeyPrefix = fieldKey.StartsWith(CUSTOM_FIELD_KEY_PREFIX);

            string customPluginType = fieldToken["schema"]["custom"].NullableToString();

            bool isTextfieldPlugin =
                "com.atlassian.jira.plugin.system.customfieldtypes:textfield".Equals(customPluginType, System.StringComparison.OrdinalIgnoreCase)
                || "com.atlassian.jira.plugin.system.customfieldtypes:textarea".Equals(customPluginType, System.StringComparison.OrdinalIgnoreCase);
            // Example: the key customfield_10010 with a name and a textarea schema passes, but a
            // textfield schema under the key summary fails on the prefix.
            return isNotAdditionalInfoField && hasCustomFieldKeyPrefix && isTextfieldPlugin;

        }
        public static bool IsCustomFieldWithSpecificFieldKey(this IJEnumerable<JToken> fieldToken, string fieldKey, string specificFieldKey)
        {
            // Applies the custom-field rules first and then requires an exact, case-sensitive
            // match between the key and specificFieldKey.
            return fieldToken.IsCustomField(fieldKey) && fieldKey == specificFieldKey;
       }
    }
}
