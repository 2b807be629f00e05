/*
 * Converts Jira issue field values into TFS work item field values. Entry points find the
 * FieldMapping by TFS field reference name or take one directly. They wrap the issue's raw and
 * rendered field JSON in a JiraValue, then dispatch by mapping mode to the user-map transformer, a
 * value-map lookup, or a cast from Jira to intermediate to TFS. Value-map lookups also pass the
 * current TFS field value, and IMultiValueMappingResolver picks one mapping when several match.
 * Defaults come from JiraDefaultValue, with "-empty-" becoming null, and MappingException reports
 * a value that has neither a mapping nor a default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LanguageExt;
using log4net;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Helpers;
using ZaldaLor.Synchronizer.Mapping.Transformers.Users;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Mapping
{
    public class FieldMapperToTfs : ITfsFieldValueProvider
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FieldMapperToTfs));
        
        private readonly DefaultJiraValueCaster defaultJiraValueCaster;
        private readonly DefaultTfsValueCaster defaultTfsValueCaster;
        private readonly ValueMappingResolver valueMappingResolver;
        private readonly IMultiValueMappingResolver multiValueMappingResolver;

        public FieldMapperToTfs(DefaultJiraValueCaster defaultJiraValueCaster, DefaultTfsValueCaster defaultTfsValueCaster, ValueMappingResolver valueMappingResolver, IMultiValueMappingResolver multiValueMappingResolver)
        {
            this.defaultJiraValueCaster = defaultJiraValueCaster ?? throw new ArgumentNullException(nameof(defaultJiraValueCaster));
            this.defaultTfsValueCaster = defaultTfsValueCaster ?? throw new ArgumentNullException(nameof(defaultTfsValueCaster));
            this.valueMappingResolver = valueMappingResolver ?? throw new ArgumentNullException(nameof(valueMappingResolver));
            this.multiValueMappingResolver = multiValueMappingResolver ?? throw new ArgumentNullException(nameof(multiValueMappingResolver));
        }

        /// <summary>
        /// Reads fields.issuetype.subtask to choose both the mapping key and the meta key. A
        /// NullField named after the mapping's TFS field stands in for a current work item field,
        /// and the mapped result is returned as a string.
        /// </summary>
        public string GetTfsIssueType(SynchronizationContext context, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, JToken issue, CancellationToken cancellationToken)
        {
            bool isSubtask = issue["fields"]["issuetype"]["subtask"].Value<bool>();

            var mapping = GetFieldMappingForTfsName(context.SynchronizationProfile.FieldMappings, (isSubtask ? "###TFS4JIRA###.JIRA.subtask.System.WorkItemType" : context.SynchronizationProfile.TfsWorkItemTypeField));
            JiraFieldMeta jiraFieldMeta = jiraFieldsMeta[isSubtask ? "###TFS4JIRA###.JIRA.subtask.issuetype" : "issuetype"];
            var value = new JiraValue(issue["fields"]["issuetype"]);
            NullField tfsField = new NullField(mapping.TfsField);
            
            return GetTfsMappedValueFor(context, mapping, jiraFieldMeta, value, tfsField, cancellationToken).ToString();
        }

        /// <summary>
        /// Steps run in this order: translate the configured name to the real Jira field name,
        /// collapse time-tracking fields into the "timetracking" JSON field, and return
        /// JiraDefaultValue unchanged for "defaultValue". After that it requires meta, which is
        /// keyed by mapping.JiraField rather than the translated name.
        /// </summary>
        public object GetTfsFieldValueFromIssue(SynchronizationContext context, FieldMapping mapping, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, JToken issue, IField currentTfsField, bool noDefault, CancellationToken cancellationToken)
        {
            string jiraField = FieldMapper.ToJiraRealFieldName(mapping.JiraField);
            // The current value is captured before mapping so the TreePath fallback below can use
            // it.
            var currentValue = currentTfsField.Value;
            
            if (SyncProfileService.IsTimeTrackingField(jiraField))
            {
                jiraField = "timetracking";
            }

            if (jiraField.Equals("defaultValue"))
            {
                return mapping.JiraDefaultValue;
            }
            
            if (!jiraFieldsMeta.ContainsKey(mapping.JiraField)) return null;
        
            // When the issue has no renderedFields, the null-conditional access leaves the
            // rendered part null.
            var value = new JiraValue(issue["fields"][jiraField], issue["renderedFields"]?[jiraField]);
            object mappedValue = GetTfsMappedValueFor(context, mapping, jiraFieldsMeta[mapping.JiraField], value, currentTfsField, cancellationToken, noDefault);

            // An empty TreePath result keeps the first segment of the current path, so
            // "Project\Team\Area" becomes "Project". It returns null when the field has no current
            // value.
            if (mapping.TfsType.Equals("TreePath"))
            {
                if (mappedValue == null || mappedValue.ToString().Equals(""))
                {
                    if (currentValue == null)
                    {
                        return null;
                    }
                    return currentValue.ToString().Split('\\')[0];
                }
            }
            return mappedValue;
        }

        /// <summary>
        /// Looks the mapping up by field.ReferenceName and returns null when no meta exists for its
        /// Jira field.
        /// </summary>
        public object GetTfsFieldValue(SynchronizationContext context, List<FieldMapping> fieldMappings, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IField field, JiraValue jiraValue, bool noDefault, CancellationToken cancellationToken)
        {
            FieldMapping mapping = GetFieldMappingForTfsName(fieldMappings, field.ReferenceName);
            if (!jiraFieldsMeta.ContainsKey(mapping.JiraField)) return null;
            object value = GetTfsMappedValueFor(context, mapping, jiraFieldsMeta[mapping.JiraField], jiraValue, field, cancellationToken, noDefault);
            return value;
        }

        /// <summary>
        /// noDefault is used only by the value-map path; unlisted modes throw MappingException.
        /// </summary>
        private object GetTfsMappedValueFor(SynchronizationContext context, FieldMapping mapping, JiraFieldMeta jiraFieldMeta, JiraValue jiraValue, IField tfsField, CancellationToken cancellationToken, bool noDefault = false)
        {
            switch (mapping.MappingMode)
            {
                case MappingMode.USERMAPPER:
                    return new UserMapTransformerFromJiraToTfs(context.SynchronizationProfile, jiraFieldMeta).Transform(jiraValue);
                case MappingMode.VALUEMAPPER:
                    return GetTfsMappedValueForJiraFieldFromValueMap(context, mapping, jiraFieldMeta, jiraValue, tfsField, noDefault);
                case MappingMode.TFS_TEXT_WHITELIST:
                case MappingMode.TFS_TEXT_REGEX:
                case MappingMode.TFS_TEXT_TRANSFORM:
                case MappingMode.CUSTOM:

                    IntermediateFieldValue intermediateValue = defaultJiraValueCaster.JiraValueToIntermediateValue(context, jiraValue, mapping, jiraFieldMeta);
                    object val = defaultTfsValueCaster.IntermediateValueToTfsValue(context, intermediateValue, mapping, jiraFieldMeta, cancellationToken);
    
                    return val;
                default:
                    throw new MappingException("Mapping mode " + mapping.MappingMode + " not yet supported", mapping);
            }
        }
        
        /// <summary>
        /// A null Jira string skips the lookup and goes straight to the default handling. Unlike
        /// the Jira-bound side, an empty Jira value gets no special branch. It is matched against
        /// the value map like any other value.
        /// </summary>
        private object GetTfsMappedValueForJiraFieldFromValueMap(SynchronizationContext context, FieldMapping mapping, JiraFieldMeta jiraFieldMeta, JiraValue jiraValue, IField tfsField, bool noDefault)
        {
            ThrowIfMappingIsNull(mapping);
            
            string jiraStringValue = defaultJiraValueCaster.JiraValueToIntermediateValue(context, jiraValue, mapping, jiraFieldMeta).Value.FirstOrDefault();
            if (jiraStringValue != null)
            {
                // The current TFS value is passed as a string alongside the Jira string, and
                // Single then narrows several matches to one mapping using the field.
                var mappings = valueMappingResolver.GetMappingValuesForJiraValue(mapping, tfsField.Value.NullableToString(), jiraStringValue, onlyDefault: false).ToList();
                if (mappings.Any())
                {
                    return multiValueMappingResolver.Single(mappings, tfsField).TfsValue;
                }
            }

            // noDefault returns null before JiraDefaultValue is considered.
            if (noDefault)
            {
                return null;
            }
            
            if (mapping.JiraDefaultValue != null)
            {
                return mapping.JiraDefaultValue == "-empty-" ? null : mapping.JiraDefaultValue;
            }
            throw MappingException(mapping, jiraStringValue);
        }

        /// <summary>
        /// Only builds the exception; the caller throws it, which keeps the throw visible at the
        /// call site.
        /// </summary>
        private static MappingException MappingException(FieldMapping mapping, string jiraStringValue)
        {
            return new MappingException("Cannot determine TFS " + mapping.TfsField + " field value: mapping mode is set"
                                        + " to Map Values, no TFS value is mapped for Jira value '" + jiraStringValue + "' and no default value is selected."
                                        + " Add mapping for a given value, select default value or switch mapping type to Copy Values"
                                        + " for (Jira " + mapping.JiraField + " - TFS " + mapping.TfsField + ") field mapping.", mapping);
        }

        private static void ThrowIfMappingIsNull(FieldMapping mapping)
        {
            if (mapping.ValueMappings == null)
            {
                throw new MappingException($"No value map available for mapping #{mapping.Id} (Jira: {mapping.JiraField}, TFS: {mapping.TfsField})", mapping);
            }
        }

        /// <summary>
        /// OrderByDescending on a bool puts IsDefault mappings first, and because LINQ ordering is
        /// stable, ties keep their configured order. For example, if two mappings target
        /// System.State and only the second is the default, the second is chosen.
        /// </summary>
        private static FieldMapping GetFieldMappingForTfsName(IEnumerable<FieldMapping> mappings, string name)
        {
            var fieldMapping = mappings
                .Where(m => name.Equals(m.TfsField))
                .OrderByDescending(m => m.IsDefault) // prioritize the default mapping when there is a conflict
                .FirstOrDefault();

            if (fieldMapping == null)
                throw new ArgumentException("No TFS mapping for field \"" + name + "\"");
    
            return fieldMapping;
        }
    }
}
