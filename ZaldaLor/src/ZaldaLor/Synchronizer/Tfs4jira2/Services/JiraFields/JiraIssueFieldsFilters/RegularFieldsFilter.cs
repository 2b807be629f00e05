using System;
using ZaldaLor.Synchronizer.Tfs4jira2.Models.Jira;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraFields.JiraIssueFieldsFilters
{
    public class RegularFieldsFilter : IIssueFieldFilter
    {
        public Func<JiraIssueFieldCreateMeta, bool> Expression => (field) => IsAvailableForMapping(field);

        private bool IsAvailableForMapping(JiraIssueFieldCreateMeta field)
        {
            string id = field.Id;
            // Every field must carry a schema object, because it is read before any id check.
            string custom = field.JiraIssueFieldSchemaCreateMeta.Custom;

            if ("resolution".Equals(id, StringComparison.OrdinalIgnoreCase))
            {
                return false; // resolution field cannot be updated via api - you should use separate call
            }

            if ("parent".Equals(id, StringComparison.OrdinalIgnoreCase))
            {
                return false; // parent field cannot be updated via api
            }

            if ("com.pyxis.greenhopper.jira:gh-epic-link".Equals(custom, StringComparison.OrdinalIgnoreCase))
            {
                return false; // jira parent field ('Epic' link or 'Parent' link, depending on jira version) is always explicitly excluded. It should not be mapped to the issue's fields.
            }

            // A field that passes the exclusions is mappable only if its create metadata lists a
            // set operation; the id checks above ignore case.
            return field.Operations.Contains("set");
        }
    }
}
