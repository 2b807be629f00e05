/*
 * Converts Jira date-only fields between the "yyyy-MM-dd" wire form and the intermediate form,
 * which uses the .NET "u" sortable pattern. Reading converts every extracted value; writing sends
 * only the first.
 */
using System;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Mapping;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
    public class JiraDateCaster : IJiraCaster
    {
        private const string JiraDateFormat = "yyyy-MM-dd";

        public IntermediateFieldValue JiraValueToIntermediateValue(SynchronizationContext context, JiraValue jiraValue, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            var dates = JiraValues.ExtractStringListFromJiraValue(jiraValue.Value, fieldMeta)
                .Select(v => DateTime.ParseExact(v, JiraDateFormat, null).ToString("u")).ToList();

            return new IntermediateFieldValue(dates);
        }

        public JToken IntermediateValueToJiraValue(SyncProfile syncProfile, IntermediateFieldValue value, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            if (value.Value == null || value.Value.Count == 0)
            {
                return GetEmptyJiraValue();
            }

            // RoundtripKind keeps the Z of a "u" string as UTC kind rather than converting to
            // local time, so the calendar day read earlier is written back unchanged; any time
            // part is dropped.
            return new JValue(DateTime.Parse(value.Value[0], null, DateTimeStyles.RoundtripKind).ToString(JiraDateFormat));
        }

        private JToken GetEmptyJiraValue()
        {
            return new JValue((object)null);
        }
    }
}
