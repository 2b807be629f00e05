/*
 * Handles writes to array fields of Jira type "unknown" and allows them only to be cleared: an
 * empty or null intermediate value becomes an empty JSON array, and any content throws.
 */
using System;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
    public partial class JiraUnknownArrayCaster : IJiraCaster
    {
        public JToken IntermediateValueToJiraValue(SyncProfile syncProfile, IntermediateFieldValue value, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            if (value.Value == null || value.Value.Count == 0)
            {
                return EmptyJiraArray();
            }
            throw new Exception("Non empty value for 'unknown' Jira field type, value write is not yet supported");
        }
        private JArray EmptyJiraArray()
        {
            return new JArray();
        }
    }
}
