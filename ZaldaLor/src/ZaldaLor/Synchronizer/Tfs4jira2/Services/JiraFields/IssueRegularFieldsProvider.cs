/*
 * Collects settable Jira fields into the inherited map, filtering each property first and then
 * keeping only those that carry a name.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraFields
{
    public class IssueRegularFieldsProvider : JiraIssueFieldsProvider
    {
        protected override void ExtractMappableFields(IJEnumerable<JToken> fields)
        {
            foreach (var fieldKey in fields.Where(IsAvailableForMapping).Select(field => ((JProperty) field).Name))
            {
                IJEnumerable<JToken> fieldVal = fields[fieldKey];

                // A field that passes the filter but has no name entry is still left out.
                if (fieldVal["name"] != null)
                {
                    string fieldName = fieldVal["name"].Value<string>();
                    MappableFields[fieldKey] = fieldName;
                }
            }
        }

        private bool IsAvailableForMapping(JToken field)
        {
            string fieldKey = ((JProperty) field).Name;
            // First is the property's value, and the null-conditional chain yields null when
            // schema or custom is absent, so ordinary fields pass the epic-link check.
            string customType = field.First?["schema"]?["custom"]?.Value<string>();
            if ("resolution".Equals(fieldKey, StringComparison.OrdinalIgnoreCase)) return false;
            if ("parent".Equals(fieldKey, StringComparison.OrdinalIgnoreCase)) return false;
            if ("com.pyxis.greenhopper.jira:gh-epic-link".Equals(customType, StringComparison.OrdinalIgnoreCase)) return false;
            // Only fields whose operations list includes set survive, and resolution and parent
            // are excluded by key whatever their case.
            return ((JProperty) field).Value["operations"].Values<string>().Contains("set");
        }
    }
}
