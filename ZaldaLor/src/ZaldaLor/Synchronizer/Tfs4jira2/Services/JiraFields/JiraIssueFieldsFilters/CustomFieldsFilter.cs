/*
 * Predicate for JiraIssueFieldsFilter.AddFilter that keeps only the fields for which
 * IsTextOrTextareaCustomField returns true.
 */
using System;
using ZaldaLor.Synchronizer.Tfs4jira2.Models.Jira;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraFields.JiraIssueFieldsFilters
{
    public class CustomFieldsFilter : IIssueFieldFilter
    {
        public Func<JiraIssueFieldCreateMeta, bool> Expression => field =>
            field.IsTextOrTextareaCustomField();
    }
}
