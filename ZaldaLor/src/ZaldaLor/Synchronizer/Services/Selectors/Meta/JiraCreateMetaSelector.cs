/*
 * Turns raw create-metadata JSON into a JiraCreateMeta tree: one entry per issue type under each
 * project, and for each issue type its fields with their schema, allowed values, operations and
 * compound-value settings. ExtractFromRawData hands the raw data to the issue type walker, which
 * calls the field walker for each issue type; the field walker then calls the value, schema and
 * compound helpers for each field. Every helper that reads allowedValues first passes it through
 * UnwrapAllowedValues, so a nested array is read the same way as a flat one. A value shape that is
 * not supported raises a plain Exception, which ends the whole extraction.
 */
using Microsoft.TeamFoundation.Common;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Services.Selectors.RawData;
using ZaldaLor.Synchronizer.Tfs4jira2.Models.Jira;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldaLor.Synchronizer.Services.Selectors.Meta
{
    public class JiraCreateMetaSelector : ICreateMetaSelector
    {
        public JiraCreateMetaSelector(IFetchRawJiraData fetchRawJiraData) : base(fetchRawJiraData)
        {
        }

        protected override JiraCreateMeta ExtractFromRawData(JContainer rawData)
        {
            return new JiraCreateMeta(DiscoverJiraIssueCreateMetas(rawData));
        }

        /// <summary>
        /// Issue types from all projects go into one flat list with no deduplication, so an issue
        /// type listed under two projects yields two entries.
        /// </summary>
        private ICollection<JiraIssueCreateMeta> DiscoverJiraIssueCreateMetas(JContainer rawData)
        {
            List<JiraIssueCreateMeta> issues = new List<JiraIssueCreateMeta>();

            var children = rawData["projects"].Children();

            // Indexing the projects' children by issuetypes selects each project's issuetypes
            // array, and Values() then steps through the issue type objects inside those arrays.
            foreach (JToken token in children["issuetypes"].Values())
            {
                string id = token["id"].Value<string>();
                string name = token["name"].Value<string>();
                bool isSubtaskIssue = token["subtask"].Value<bool>();
                var fieldCreateMetas = DiscoverJiraIssueFieldCreateMetas(token);

                JiraIssueCreateMeta issueCreateMeta = new JiraIssueCreateMeta(id, name, isSubtaskIssue, fieldCreateMetas);
                issues.Add(issueCreateMeta);
            }

            return issues;
        }

        /// <summary>
        /// Creates one create-meta for each property of the issue type's fields object. The
        /// property name becomes the field key, and the inner name becomes the friendly name.
        /// </summary>
        private ICollection<JiraIssueFieldCreateMeta> DiscoverJiraIssueFieldCreateMetas(JToken issue)
        {
            List<JiraIssueFieldCreateMeta> fieldsCreateMetas = new List<JiraIssueFieldCreateMeta>();

            var issueFields = issue["fields"].Children<JProperty>();

            foreach (var issueField in FilterOutNotSupportedFields(issueFields))
            {
                string fieldName = issueField.Name;
                // The property's value is the object that describes the field, and the lookups
                // below read from it.
                var jiraIssueFieldContent = issueField.First;

                string friendlyName = jiraIssueFieldContent["name"].Value<string>();
                var issueFieldValuesCreateMeta = DiscoverJiraIssueFieldValuesCreateMetas(jiraIssueFieldContent);
                List<string> operations = jiraIssueFieldContent["operations"].Children().Values<string>().ToList();
                JiraIssueFieldSchemaCreateMeta issueFieldSchemaCreateMeta = DiscoverJiraIssueFieldSchemaCreateMeta(jiraIssueFieldContent);
                bool hasCompoundValues = EvaluateIfFieldContainsCompoundValues(jiraIssueFieldContent);
                string compoundValueAttributeName = EvaluateCompoundValueAttributeName(jiraIssueFieldContent);

                JiraIssueFieldCreateMeta jiraIssueFieldCreateMeta =
                    new JiraIssueFieldCreateMeta(fieldName, friendlyName, issueFieldSchemaCreateMeta, issueFieldValuesCreateMeta,
                        operations, hasCompoundValues, compoundValueAttributeName);
                fieldsCreateMetas.Add(jiraIssueFieldCreateMeta);
            }

            return fieldsCreateMetas;
        }

        /// <summary>
        /// Drops fields whose schema custom type equals the service desk request-language plugin
        /// id. Fields with no schema or no custom entry are kept, because the null-conditional
        /// chain gives null, which does not equal that string.
        /// </summary>
        private IEnumerable<JProperty> FilterOutNotSupportedFields(JEnumerable<JProperty> fields)
        {
            return fields.Where(field => field?.First?["schema"]?["custom"]?.Value<string>() != "com.atlassian.servicedesk.servicedesk-lingo-integration-plugin:sd-request-language");
        }

        /// <summary>
        /// Returns an empty list when the field has no allowedValues property. Otherwise it yields
        /// one id/name pair for each element after unwrapping, and an empty array adds nothing
        /// because HasValues is false.
        /// </summary>
        private ICollection<JiraIssueFieldValueCreateMeta> DiscoverJiraIssueFieldValuesCreateMetas(JToken issueField)
        {
            List<JiraIssueFieldValueCreateMeta> issueFieldValuesCreateMeta = new List<JiraIssueFieldValueCreateMeta>();
            var allowedValues = issueField["allowedValues"];
            if (allowedValues == null)
            {
                return issueFieldValuesCreateMeta;
            }

            allowedValues = UnwrapAllowedValues(allowedValues);

            if(allowedValues.HasValues)
            {
                var values = allowedValues.Children();
                foreach (var value in values)
                {
                    string id = ExtractIdFromIssueFieldValue(value);
                    string name = ExtractNameFromIssueFieldValue(value);

                    JiraIssueFieldValueCreateMeta issueFieldValueCreateMeta = new JiraIssueFieldValueCreateMeta(id, name);
                    issueFieldValuesCreateMeta.Add(issueFieldValueCreateMeta);
                }
            }


            return issueFieldValuesCreateMeta;
        }

        /// <summary>
        /// A plain JSON value serves as its own id. An object must carry an id property, so
        /// {"id":"10001","value":"High"} gives 10001. Any other shape throws.
        /// </summary>
        private string ExtractIdFromIssueFieldValue(JToken fieldValue)
        {
            if(fieldValue is JValue)
            {
                return fieldValue.Value<string>();
            }
            else if (fieldValue is JObject && fieldValue["id"] != null)
            {
                return fieldValue["id"].Value<string>();
            }

            throw new Exception("Unsupported value! Please contact support.");
        }

        /// <summary>
        /// For an object, value wins over name, so {"value":"A","name":"B"} yields A. A plain value
        /// is its own name, and an object with neither property throws.
        /// </summary>
        private string ExtractNameFromIssueFieldValue(JToken fieldValue)
        {
            if (fieldValue is JValue)
            {
                return fieldValue.Value<string>();
            }
            else if (fieldValue is JObject fieldValueObj)
            {
                if(fieldValue["value"] != null)
                {
                    return fieldValue["value"].Value<string>();
                }
                else if(fieldValue["name"] != null)
                {
                    return fieldValue["name"].Value<string>();
                }
            }

            throw new Exception("Unsupported value! Please contact support.");
        }

        /// <summary>
        /// Only the last allowed value, taken after unwrapping, decides the result. For example,
        /// ["a","b"] gives false and [{"id":"1"}] gives true. A missing or empty allowedValues
        /// gives false.
        /// </summary>
        private bool EvaluateIfFieldContainsCompoundValues(JToken issueField)
        {
            var allowedValues = issueField["allowedValues"];
            if (allowedValues.IsNullOrEmpty())
            {
                return false;
            }

            allowedValues = UnwrapAllowedValues(allowedValues);
            var lastValue = allowedValues.Last;

            if (lastValue is JObject)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Follows the same value-before-name order as ExtractNameFromIssueFieldValue, so the
        /// attribute reported is the one the names were read from. It returns an empty string for
        /// plain values or when there are no allowed values. It throws when the last object has
        /// neither property.
        /// </summary>
        private string EvaluateCompoundValueAttributeName(JToken issueField)
        {
            var allowedValues = issueField["allowedValues"];
            if (allowedValues.IsNullOrEmpty())
            {
                return string.Empty;
            }

            allowedValues = UnwrapAllowedValues(allowedValues);
            var lastValue = allowedValues.Last;

            if (lastValue is JValue)
            {
                return string.Empty;
            }

            if (lastValue["value"] != null)
            {
                return "value";
            }
            else if (lastValue["name"] != null)
            {
                return "name";
            }

            throw new Exception("Unsupported value! Please contact support.");
        }

        /// <summary>
        /// For example, [["a","b"]] becomes ["a","b"]. Only the first inner array is taken, so for
        /// [["a"],["b"]] the elements of ["b"] are not read.
        /// </summary>
        private JToken UnwrapAllowedValues(JToken allowedValues)
        {
            // It could happend that allowed values are in nested array, in such case get their values by calling First property
            if (allowedValues.HasValues && allowedValues.First is JArray)
            {
                allowedValues = allowedValues.First;
            }

            return allowedValues;
        }

        /// <summary>
        /// Requires the field to carry a schema object. A missing type, custom or items entry
        /// becomes null through the null-conditional access.
        /// </summary>
        private JiraIssueFieldSchemaCreateMeta DiscoverJiraIssueFieldSchemaCreateMeta(JToken issueField)
        {
            string type = issueField["schema"]["type"]?.Value<string>();
            string typeInSystem = issueField["schema"]["custom"]?.Value<string>();
            string items = issueField["schema"]["items"]?.Value<string>();

            return new JiraIssueFieldSchemaCreateMeta(type, typeInSystem, items);
        }
    }
}
