/*
 * Declares conversion of field values between Jira and an intermediate form, in both directions,
 * guided by the field mapping and the Jira field metadata. Output bound for Jira is a JSON token.
 */
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
	public interface IJiraCaster
	{
		IntermediateFieldValue JiraValueToIntermediateValue(
			SynchronizationContext context,
			JiraValue jiraValue,
			FieldMapping mapping,
			JiraFieldMeta fieldMeta);

		JToken IntermediateValueToJiraValue(
			SyncProfile syncProfile,
			IntermediateFieldValue value, 
			FieldMapping mapping,
			JiraFieldMeta fieldMeta);
	}
}
