/*
 * Turns a Jira field value, given as a JSON token, into a list of strings using the field's
 * metadata: its type, whether the value is compound, and the attribute names that hold the text
 * and any child value. Each public method splits array fields into their elements and treats any
 * other value as a single element. Each element goes to a private per-element extractor, and
 * elements that yield null are dropped, so the list can be empty. The string path reads the
 * attribute named by the metadata, while the email path reads emailAddress.
 */
using log4net;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ZaldaLor.Synchronizer.Mapping
{
    public class JiraValues
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        public static List<string> ExtractStringListFromJiraValue(JToken jiraValue, JiraFieldMeta fieldMeta)
        {
            if (fieldMeta == null) throw new ArgumentNullException("fieldMeta");

            // Only InvalidCastException is caught here; any other exception thrown while reading
            // tokens reaches the caller.
            try
            {
                // Both conditions are needed: a field whose metadata says array but whose value is
                // a scalar or object falls through and is read as one element.
                if (fieldMeta.Type == "array" && jiraValue is JArray)
                {
                    return jiraValue.Select(val => ExtractStringFromSingleJiraValue(val, fieldMeta))
                        .Where(val => val != null)
                        .ToList();
                }

                return new List<string> { ExtractStringFromSingleJiraValue(jiraValue, fieldMeta) }
                    .Where(val => val != null)
                    .ToList();
            }
            catch (InvalidCastException ex)
            {
                // Builds a readable label, e.g. name Sprint with custom name cf1 gives Sprint
                // [cf1]; the bracket part is left out when the custom name is null or empty.
                string fieldName = fieldMeta.Name + (!fieldMeta.CustomFieldName.IsNullOrEmpty() ? " [" + fieldMeta.CustomFieldName + "]" : "");
                Log.Warn("Could not extract JiraValue for field: " + fieldName + " - " + ex.Message);

                // The fallback list holds the raw JSON text of the whole value, or a single null
                // entry when the value itself is null.
                return new List<string> { jiraValue != null ? jiraValue.ToString() : null };
            }
        }

        /// <summary>
        /// With compound attribute value and child attribute child, {value: A, child: {value: B}}
        /// yields A - B. An object lacking the attribute yields null, as does a compound field
        /// given a scalar or a plain field given an object.
        /// </summary>
        private static string ExtractStringFromSingleJiraValue(JToken jiraValue, JiraFieldMeta fieldMeta)
        {
            if (fieldMeta.HasCompoundValue && jiraValue is JObject)
            {
                if (jiraValue[fieldMeta.CompoundValueAttributeName] == null)
                {
                    return null;
                }

                string value = jiraValue[fieldMeta.CompoundValueAttributeName].Value<string>();
                if (fieldMeta.HasChildValue && jiraValue[fieldMeta.ChildValueAttributeName] != null)
                {
                    value = value + " - " + jiraValue[fieldMeta.ChildValueAttributeName][fieldMeta.CompoundValueAttributeName].Value<string>();
                }
                return value;
            }

            if (!fieldMeta.HasCompoundValue && jiraValue is JValue)
            {
                return jiraValue.Value<string>();
            }

            return null;
        }

        public static List<string> ExtractEmailListFromJiraValue(JToken jiraValue, JiraFieldMeta fieldMeta)
        {
            if ("array".Equals(fieldMeta.Type) && jiraValue is JArray)
            {
                return jiraValue
                    .Select(val => ExtractEmailFromSingleJiraValue(val, fieldMeta))
                    .Where(val => val != null)
                    .ToList();
            }

            return new List<string> { ExtractEmailFromSingleJiraValue(jiraValue, fieldMeta) }
                .Where(val => val != null)
                .ToList();
        }

        /// <summary>
        /// Same shape as the string extractor but keyed on the emailAddress attribute, so a
        /// compound object without that key yields null and the caller drops it.
        /// </summary>
        private static string ExtractEmailFromSingleJiraValue(JToken jiraValue, JiraFieldMeta fieldMeta)
        {
            if (fieldMeta.HasCompoundValue && jiraValue is JObject)
            {
                if (jiraValue["emailAddress"] == null)
                {
                    return null;
                }

                string value = jiraValue["emailAddress"].Value<string>();
                if (fieldMeta.HasChildValue && jiraValue[fieldMeta.ChildValueAttributeName] != null)
                {
                    value = value + " - " + jiraValue[fieldMeta.ChildValueAttributeName]["emailAddress"].Value<string>();
                }
                return value;
            }

            if (!fieldMeta.HasCompoundValue && jiraValue is JValue)
            {
                return jiraValue.Value<string>();
            }

            return null;
        }
    }
}
