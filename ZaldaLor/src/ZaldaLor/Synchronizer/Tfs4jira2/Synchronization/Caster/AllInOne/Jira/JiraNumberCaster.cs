/*
 * Converts Jira numeric fields, parsing and printing with the invariant culture so a period is the
 * decimal separator whatever the machine settings.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Mapping;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
    public class JiraNumberCaster : IJiraCaster
    {
        public IntermediateFieldValue JiraValueToIntermediateValue(SynchronizationContext context, JiraValue jiraValue, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            var values = JiraValues.ExtractStringListFromJiraValue(jiraValue.Value, fieldMeta)
                .Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList();
            return new IntermediateFieldValue(values);
        }

        public JToken IntermediateValueToJiraValue(SyncProfile syncProfile, IntermediateFieldValue value, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            if (value.Value == null || value.Value.Count == 0)
            {
                return JiraEmptyValue(fieldMeta);
            }

            // Only the first value is sent, as a JSON number rather than a string.
            return new JValue(double.Parse(value.Value[0], System.Globalization.CultureInfo.InvariantCulture));
        }

        private JToken JiraEmptyValue(JiraFieldMeta fieldMeta)
        {
            // Returns null for every numeric field; fieldMeta has no effect on the result.
            return new JValue((object)null);
        }
    }
}
