/*
 * Converts Jira time-tracking numbers, which this code reads as seconds, into decimal hours for
 * the intermediate form, and converts hours back into a minutes string when writing. Writing
 * requires a compound field: the seconds-suffixed attribute name from the metadata is renamed to
 * the matching estimate or time-spent attribute, and the value is placed under it. Only the first
 * extracted or intermediate value is used in either direction.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Mapping;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
    public class JiraTimeTrackingCaster : IJiraCaster
    {

        public IntermediateFieldValue JiraValueToIntermediateValue(SynchronizationContext context, JiraValue jiraValue, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            var jiraExtractedValue = JiraValues.ExtractStringListFromJiraValue(jiraValue.Value, fieldMeta);

            if (jiraExtractedValue.Count > 0)
            {
                // Converts seconds to hours rounded to two decimals, so 8100 becomes "2.25" and
                // 1000 becomes "0.28"; trailing zeros are dropped, so 5400 gives "1.5".
                var value = (double.Parse(jiraExtractedValue[0], System.Globalization.CultureInfo.InvariantCulture) / 3600).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                return new IntermediateFieldValue(new List<string>() { value });
            }

            // A missing Jira value reads as an empty list, not as zero.
            return IntermediateEmptyValue();
        }

        private static IntermediateFieldValue IntermediateEmptyValue()
        {
            return new IntermediateFieldValue(new List<string>());
        }

        public JToken IntermediateValueToJiraValue(SyncProfile syncProfile, IntermediateFieldValue value, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            if (value.Value == null || value.Value.Count == 0)
            {
                return JiraEmptyValue(fieldMeta);
            }

            return JiraTimeTrackingValue(value, fieldMeta);
        }

        /// <summary>
        /// Convert double string value of hours to jira time tracking string value in minutes.
        /// e.g. 2.25 -> 135m
        /// </summary>
        private JToken JiraTimeTrackingValue(IntermediateFieldValue value, JiraFieldMeta fieldMeta)
        {
            // Multiplies hours by 60 with invariant formatting, so "1.5" gives "90m", while a
            // rounded read value such as "0.28" gives "16.8m".
            var valueConvertedToMinutes = (double.Parse(value.Value[0], System.Globalization.CultureInfo.InvariantCulture) * 60).ToString(System.Globalization.CultureInfo.InvariantCulture) + "m";
            return ConvertTimeTrackingStringToJiraValue(valueConvertedToMinutes, fieldMeta);
        }

        private JToken JiraEmptyValue(JiraFieldMeta fieldMeta)
        {
            return new JValue((object)null);
        }

        private JToken ConvertTimeTrackingStringToJiraValue(string value, JiraFieldMeta fieldMeta)
        {
            // Non-compound metadata throws ArgumentException instead of sending a bare string.
            if (fieldMeta.HasCompoundValue)
            {
                return new JObject { [ToJiraRealCompoundValueAttributeName(fieldMeta.CompoundValueAttributeName)] = value };
            }
            throw new System.ArgumentException("TimeTracking (" + fieldMeta.CompoundValueAttributeName + ") conversion attempted at non compund value!! FieldMeta Name:" + fieldMeta.Name);
        }

        /// <summary>
        /// Maps each of the three seconds-suffixed names to the attribute the minutes string is
        /// written under; any other name throws ArgumentException.
        /// </summary>
        private string ToJiraRealCompoundValueAttributeName(string name)
        {
            if ("originalEstimateSeconds".Equals(name))
            {
                return "originalEstimate";
            }
            if ("remainingEstimateSeconds".Equals(name))
            {
                return "remainingEstimate";
            }
            if ("timeSpentSeconds".Equals(name))
            {
                return "timeSpent";
            }
            throw new System.ArgumentException("Unknown timetracking compound attribute name:" + name);
        }
    }
}
