/*
 * Gathers the fields of all given issue types into one sequence, removing duplicates by display
 * name, lets callers chain predicates onto it, and turns whatever is left into id/name pairs when
 * Filter is called.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using ZaldaLor.Synchronizer.Tfs4jira2.Models.Jira;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraFields.JiraIssueFieldsFilters;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraFields
{
    public class JiraIssueFieldsFilter
    {
        IEnumerable<JiraIssueFieldCreateMeta> fields;

        public JiraIssueFieldsFilter(IEnumerable<JiraIssueCreateMeta> issueTypes)
        {
            List<JiraIssueFieldCreateMeta> fields = new List<JiraIssueFieldCreateMeta>();
            
            foreach (var issueType in issueTypes)
            {
                var issueFields = issueType.JiraIssueFieldCreateMetas;
                
                fields.AddRange(issueFields.ToList());
            }
            
            // Duplicates are found by Name, not Id, and the first field in issue-type order is
            // kept. The grouping is deferred and runs again on each Filter call.
            this.fields = fields.GroupBy(field => field.Name).Select(field => field.First());
        }

        public JiraIssueFieldsFilter AddFilter(IIssueFieldFilter filter)
        {
            // Each call wraps the previous query, so the predicates combine as a logical AND.
            this.fields = this.fields.Where(filter.Expression);

            return this;
        }

        public IList<KeyValuePair<string, string>> Filter()
        {
            return this.fields.Select(field => new KeyValuePair<string, string>(field.Id, field.Name)).ToList();
        }
    }
}
