/*
 * Exposes a predicate over Jira field create metadata as a delegate, for use when selecting
 * fields.
 */
using System;
using ZaldaLor.Synchronizer.Tfs4jira2.Models.Jira;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraFields.JiraIssueFieldsFilters
{
	public interface IIssueFieldFilter
	{
		Func<JiraIssueFieldCreateMeta, bool> Expression { get; }
	}
}
