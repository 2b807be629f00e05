/*
 * Declares how to pick a profile's configured custom field out of Jira issue-type create metadata.
 * The nullable pair leaves room for no match.
 */
using System.Collections.Generic;
using ZaldaLor.Synchronizer.Tfs4jira2.Models.Jira;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraFields
{
	public interface ICustomFieldForSyncProfileRetriever
	{
		KeyValuePair<string, string>? FindCustomFieldForSyncProfile(
			IEnumerable<JiraIssueCreateMeta> issueTypes,
			string syncProfileJiraTfsCustomFieldId);
	}
}
