/*
 * Converts Jira date-time fields between Jira's offset timestamp format and the intermediate "u"
 * form. Reading normalizes each extracted value to UTC; writing sends only the first value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Mapping;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
    public class JiraDateTimeCaster : IJiraCaster
    {
        private const string JiraDateTimeFormat = "yyyy-MM-ddTHH\\:mm\\:ss.fffzzz";

        public IntermediateFieldValue JiraValueToIntermediateValue(SynchronizationContext context, JiraValue jiraValue, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            var dates = JiraValues.ExtractStringListFromJiraValue(jiraValue.Value, fieldMeta)
                .Select(v => DateTimeOffset.ParseExact(v, JiraDateTimeFormat, null).ToString("u")).ToList();
            return new IntermediateFieldValue(dates);
        }

        public JToken IntermediateValueToJiraValue(SyncProfile syncProfile, IntermediateFieldValue value, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            if (value.Value == null || value.Value.Count == 0)
            {
                return GetEmptyJiraValue();
            }

            // The format gives 23 characters of date, time and milliseconds, followed by a
            // six-character offset such as +02:00. Index 26 is the offset's colon, so removing it
            // gives +0200. The input is parsed with the current culture.
            return new JValue(DateTimeOffset.Parse(value.Value[0]).ToString(JiraDateTimeFormat).Remove(26, 1));
        }

        private JToken GetEmptyJiraValue()
        {
            return new JValue((object)null);
        }
    }
}
