/*
 * Predicate that drops the field whose id equals the profile's TFS custom field id, so that field
 * is not offered for mapping.
 */
using System;
using ZaldaLor.Synchronizer.Tfs4jira2.Models.Jira;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraFields.JiraIssueFieldsFilters
{
    public class TfsIdFieldFilter : IIssueFieldFilter
    {
        private readonly string syncProfileJiraTfsCustomFieldId;
        
        public TfsIdFieldFilter(string syncProfileJiraTfsCustomFieldId)
        {
            this.syncProfileJiraTfsCustomFieldId = syncProfileJiraTfsCustomFieldId;
        }

        public Func<JiraIssueFieldCreateMeta, bool> Expression
        {
            get
            {
                // The comparison is culture-invariant and case-sensitive, so ids that differ only
                // in letter case are treated as different and the field is kept.
                return field => 
                    !field.Id.Equals(syncProfileJiraTfsCustomFieldId, StringComparison.InvariantCulture);
            }
        }
    }
}
