/*
 * Declares conversion in both directions between Jira field values and the intermediate field
 * value used in synchronization, guided by a field mapping and Jira field metadata.
 */
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using Newtonsoft.Json.Linq;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
    interface JiraCaster
    {
        IntermediateFieldValue JiraValueToIntermediateValue(SynchronizationContext context, JiraValue jiraValue, FieldMapping mapping, JiraFieldMeta fieldMeta);
        JToken IntermediateValueToJiraValue(SyncProfile syncProfile, IntermediateFieldValue value, FieldMapping mapping, JiraFieldMeta fieldMeta);
    }
}
