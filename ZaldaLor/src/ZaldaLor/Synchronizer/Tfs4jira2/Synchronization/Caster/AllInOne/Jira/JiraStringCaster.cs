/*
 * Converts text-like Jira fields, covering both plain strings and values that Jira wraps in an
 * object. Reading keeps the whole extracted list, plus a rendered string when Jira supplied one.
 * Writing sends a single value after checking it against the field's allowed values, either bare
 * or nested under the field's compound attribute name.
 */
using LanguageExt;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Mapping;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using System;
using System.Linq;
using static LanguageExt.Prelude;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
    public class JiraStringCaster : IJiraCaster
    {
        public IntermediateFieldValue JiraValueToIntermediateValue(SynchronizationContext context, JiraValue jiraValue, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            var value = JiraValues.ExtractStringListFromJiraValue(jiraValue.Value, fieldMeta);

            if (mapping.TfsField == "System.Tags")
            {
                // For the TFS tags field, underscores become spaces, so "build_server" reads as
                // "build server".
                value = value.Select(x => x.Replace("_", " ")).ToList();
            }
            return IntermediateFieldValue.IntermediateFieldValueWithRendered(value, TryToExtractValueIfString(jiraValue.RenderedValue));
        }

        Option<string> TryToExtractValueIfString(Option<JToken> renderedValue)
        {
            // Rendered content is kept only when it is a JSON string; objects, arrays or a missing
            // value give None.
            return renderedValue.Bind(value => value.Type.Equals(JTokenType.String) ? Optional(value.Value<string>()) : None);
        }

        public JToken IntermediateValueToJiraValue(SyncProfile syncProfile, IntermediateFieldValue value, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            if (value.Value == null || value.Value.Count == 0)
            {
                return EmptyJiraValue(fieldMeta);
            }
            // A raw value takes priority over the first list element, but only once the list is
            // known to be non-empty.
            if (value.HasRawValue)
            {
                return ConvertStringToJiraValue(value.RawValue, fieldMeta);
            }

            return ConvertStringToJiraValue(value.Value[0], fieldMeta);
        }

        static JToken EmptyJiraValue(JiraFieldMeta fieldMeta)
        {
            // Compound fields are cleared with null and plain text fields with an empty string.
            return fieldMeta.HasCompoundValue ? new JValue((object)(null)) : new JValue("");
        }

        public JToken ConvertStringToJiraValue(string value, JiraFieldMeta fieldMeta)
        {
            var allowedConstraint = fieldMeta.AllowedValueConstraint();
            // The allowed-value check runs before the token is built, on the same string that will
            // be sent.
            allowedConstraint.Check(value);

            if (fieldMeta.HasCompoundValue)
            {
                // The value is nested under the attribute named by the metadata, giving an object
                // with that single property.
                return new JObject { [fieldMeta.CompoundValueAttributeName] = value };
            }
            return new JValue(value);
        }
    }
}
