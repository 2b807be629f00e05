/*
 * Converts a Jira sprint field value into one intermediate string value. The field is expected as
 * an array whose elements are either sprint objects or text of the form prefix[key=value,...].
 * Each element is turned into a sprint, and the first one not closed is chosen, or the last one if
 * all are closed. Depending on the mapping mode the result carries the sprint id or its name. A
 * non-array value or an empty array gives an empty intermediate value, while an element that
 * cannot be parsed throws.
 */
using log4net;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using System;
using System.Linq;
using System.Reflection;

namespace ZaldaLor.Synchronizer.Mapping
{
    public class SprintValueCaster
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        public IntermediateFieldValue JiraValueToIntermediateValue(JToken jiraValue, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            if (jiraValue is JArray jArrayFieldValue)
            {
                JiraGreenHopperSprint sprintToSet = GetFirstNotClosedSprintOrLastClosed(jArrayFieldValue);

                if (sprintToSet != null)
                {
                    // With MAPPING_BY_ID a sprint with id 5 and name Sprint 1 yields 5; any other
                    // mode yields Sprint 1.
                    string fieldValue = mapping.MappingMode == FieldMappingMode.MAPPING_BY_ID
                        ? sprintToSet.Id.ToString()
                        : sprintToSet.Name;
                    return new IntermediateFieldValue(fieldValue);
                }
            }

            return new IntermediateFieldValue();
        }

        private static JiraGreenHopperSprint GetFirstNotClosedSprintOrLastClosed(JArray jArrayFieldValue)
        {
            JiraGreenHopperSprint sprintToSet = null;
            // Elements are parsed in order and only until the first sprint whose IsClosed returns
            // false, so an element after that one is never parsed.
            foreach (JToken singleSprintJToken in jArrayFieldValue)
            {
                sprintToSet = ExtractSprintFromSomeJTokenFieldValue(singleSprintJToken);
                if (!sprintToSet.IsClosed())
                {
                    break;
                }
            }
            return sprintToSet;
        }

        private static JiraGreenHopperSprint ExtractSprintFromSomeJTokenFieldValue(JToken singleSprintJToken)
        {
            // Only objects and strings are accepted; numbers, nulls or nested arrays throw after
            // being logged at debug level.
            switch (singleSprintJToken.Type)
            {
                case JTokenType.Object:
                    return ExtractSprintFromJObject(singleSprintJToken as JObject);
                case JTokenType.String:
                    return ExtractSprintFromString(singleSprintJToken.Value<string>());
                default:
                    Log.Debug("Not recognized sprint value: (" + singleSprintJToken.ToString() + ")");
                    throw new Exception(string.Format("Could not extract sprint from Jira issue. Jira has returned JToken of type: {0}.", singleSprintJToken.Type));
            }
        }

        private static JiraGreenHopperSprint ExtractSprintFromJObject(JObject jObject)
        {
            return JiraGreenHopperSprint.FromJToken(jObject);
        }

        /// <summary>
        /// Takes the text between the first [ and the last ], splits it on commas and reads id,
        /// name and state by prefix. For example, x[id=5,state=ACTIVE,name=Sprint 1] gives id 5,
        /// name Sprint 1 and state ACTIVE. A missing ] or any missing field ends in the exception
        /// below, and a non-numeric id makes int.Parse throw.
        /// </summary>
        private static JiraGreenHopperSprint ExtractSprintFromString(string sprintString)
        {
            int startIndex = sprintString.IndexOf('[') + 1;
            int endIndex = sprintString.LastIndexOf(']');
            if (AreStartAndEndMarkersPresent(startIndex, endIndex))
            {
                string[] fields = sprintString.Substring(startIndex, endIndex - startIndex).Split(',');
                string sprintId = TryGetSprintFieldValue(fields, "id=");
                string sprintName = TryGetSprintFieldValue(fields, "name=");
                string sprintState = TryGetSprintFieldValue(fields, "state=");
                if (sprintId != null && sprintName != null && sprintState != null)
                {
                    return new JiraGreenHopperSprint(int.Parse(sprintId), sprintName, sprintState);
                }
            }
            throw new Exception("Error parsing Jira sprint from string value: (" + sprintString + ")");
        }

        private static bool AreStartAndEndMarkersPresent(int startIndex, int endIndex)
        {
            return startIndex != -1 && endIndex != -1 && endIndex > startIndex;
        }

        private static string TryGetSprintFieldValue(string[] allFields, string fieldMarker)
        {
            // The first field starting with the marker wins, and a marker with nothing after it,
            // such as name=, counts as missing.
            string fieldWithMarker = allFields.FirstOrDefault(x => x.StartsWith(fieldMarker));
            if (fieldWithMarker != null && fieldWithMarker.Length > fieldMarker.Length)
            {
                return fieldWithMarker.Substring(fieldMarker.Length);
            }
            return null;
        }
    }
}
