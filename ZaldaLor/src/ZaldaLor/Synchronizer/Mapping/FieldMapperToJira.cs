/*
 * Converts TFS work item values into Jira field values (JTokens) for a synchronization profile.
 * Each public entry point either takes a FieldMapping or looks one up by Jira field name, then
 * passes the TFS value to a dispatcher that chooses a path by mapping mode. That path is a
 * user-map transformer, a value-map lookup through ValueMappingResolver, or a two-step cast from
 * the TFS value to an IntermediateFieldValue and then to a Jira value. The value-map path falls
 * back to the mapping's TfsDefaultValue, where "-empty-" becomes null, and throws MappingException
 * when neither a mapping nor a default applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using ZaldaLor.Synchronizer.Tfs4jira2.Utils;

namespace ZaldaLor.Synchronizer.Mapping
{
    public class FieldMapperToJira : IJiraFieldValuesProvider
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FieldMapperToJira));
        
        /// <summary>
        /// The two casters convert between native values and IntermediateFieldValue; every mode
        /// except user and value mapping goes TFS to intermediate to Jira through them.
        /// </summary>
        private readonly DefaultJiraValueCaster defaultJiraValueCaster;
        private readonly DefaultTfsValueCaster defaultTfsValueCaster;
        private readonly ValueMappingResolver valueMappingResolver;

        public FieldMapperToJira(DefaultJiraValueCaster defaultJiraValueCaster, DefaultTfsValueCaster defaultTfsValueCaster, ValueMappingResolver valueMappingResolver)
        {
            this.defaultJiraValueCaster = defaultJiraValueCaster ?? throw new ArgumentNullException(nameof(defaultJiraValueCaster));
            this.defaultTfsValueCaster = defaultTfsValueCaster ?? throw new ArgumentNullException(nameof(defaultTfsValueCaster));
            this.valueMappingResolver = valueMappingResolver ?? throw new ArgumentNullException(nameof(valueMappingResolver));
        }

        /// <summary>
        /// Chooses the subtask or regular issue type mapping and meta key by subTaskType, and reads
        /// the work item type from the field the profile names in TfsWorkItemTypeField. It maps
        /// that type with JiraValue.NULL_VALUE as the current Jira value. It throws
        /// ArgumentException when no mapping exists and KeyNotFoundException when fieldsMeta lacks
        /// the key.
        /// </summary>
        public JToken GetJiraIssueType(bool subTaskType, SynchronizationContext context, Dictionary<string, JiraFieldMeta> fieldsMeta, IItem wi, bool allowSpecialValues = false)
        {
            var jiraName = subTaskType ? "###TFS4JIRA###.JIRA.subtask.issuetype" : "issuetype";
            var mapping = GetFieldMappingForJiraName(context.SynchronizationProfile.FieldMappings, jiraName);
            var issueTypeMeta = fieldsMeta[jiraName];
            if (allowSpecialValues)
            {
                // The added entry stays in the collection reached through fieldsMeta after this
                // call returns, so later users of the same dictionary see it too.
                issueTypeMeta.AllowedValues.Add("-skip-");
            }

            var wiType = wi.Fields[context.SynchronizationProfile.TfsWorkItemTypeField].ToString();

            return GetJiraMappedValueFor(context, mapping, issueTypeMeta, wiType, JiraValue.NULL_VALUE);
        }

        /// <summary>
        /// A TfsField of "defaultValue" is checked first, so it needs neither the work item field
        /// nor the field meta, and it wraps TfsDefaultValue unchanged. Otherwise the method returns
        /// None when either the TFS field or the Jira meta is missing.
        /// </summary>
        public Option<JToken> GetJiraFieldValueFromWorkItem(SynchronizationContext context, FieldMapping mapping, Dictionary<string, JiraFieldMeta> fieldsMeta, string fieldName, IItem wi, JiraValue currentJiraValue)
        {
            if (mapping.TfsField.Equals("defaultValue"))
            {
                return Option<JToken>.Some(new JValue(mapping.TfsDefaultValue));
            }
            
            if (!wi.Fields.Contains(mapping.TfsField) || !fieldsMeta.ContainsKey(fieldName))
            {
                Log.Debug($"GetJiraFieldValueFromWorkItem returns none. Workitem does contain {mapping.TfsField}: {wi.Fields.Contains(mapping.TfsField)}. FieldsMeta contains {fieldName}: {fieldsMeta.ContainsKey(fieldName)}");
                return Option<JToken>.None;
            }
            
            // The context is shared, so this id stays set after the call and is visible to later
            // mapping steps that use the same context.
            context.TfsWorkItemId = wi.Id;
            var value = GetJiraMappedValueFor(context, mapping, fieldsMeta[fieldName], wi.Fields[mapping.TfsField], currentJiraValue);
            return Option<JToken>.Some(value);
        }

        /// <summary>
        /// mappingBehavior matters only in value-map mode. A missing mapping throws
        /// ArgumentException and missing meta throws KeyNotFoundException.
        /// </summary>
        public JToken GetJiraFieldValue(SynchronizationContext context, List<FieldMapping> fieldMappings, Dictionary<string, JiraFieldMeta> fieldsMeta, string fieldName, object value, JiraValue currentJiraValue, FieldMapperToJiraDefaultBehavior mappingBehavior = FieldMapperToJiraDefaultBehavior.Unspecified)
        {
            var mapping = GetFieldMappingForJiraName(fieldMappings, fieldName);
            return GetJiraMappedValueFor(context, mapping, fieldsMeta[fieldName], value, currentJiraValue, mappingBehavior);
        }

        public IEnumerable<JToken> GetAllJiraFieldValues(SynchronizationContext context, IEnumerable<FieldMapping> fieldMappings, Dictionary<string, JiraFieldMeta> fieldsMeta, string fieldName, object value, JiraValue currentJiraValue)
        {
            var mapping = GetFieldMappingForJiraName(fieldMappings, fieldName);
            return GetAllJiraMappedValuesFor(context, mapping, fieldsMeta[fieldName], value, currentJiraValue);
        }

        /// <summary>
        /// In value-map mode onlyDefault is false, so the resolver may return every matching value
        /// mapping. For example, one TFS value mapped to two Jira values yields two tokens. Other
        /// modes yield their single token, or nothing when it is null.
        /// </summary>
        private IEnumerable<JToken> GetAllJiraMappedValuesFor(SynchronizationContext context, FieldMapping mapping, JiraFieldMeta jiraFieldMeta, object tfsValue, JiraValue currentJiraValue)
        {
            if (mapping.MappingMode == MappingMode.VALUEMAPPER)
            {
                return GetJiraMappedValuesForTfsFieldFromValueMap(context, mapping, jiraFieldMeta, tfsValue, currentJiraValue, FieldMapperToJiraDefaultBehavior.Unspecified, onlyDefault: false);
            }
            var mappedValue = GetJiraMappedValueFor(context, mapping, jiraFieldMeta, tfsValue, currentJiraValue);
            return mappedValue != null ? mappedValue.Yield() : Enumerable.Empty<JToken>();
        }

        /// <summary>
        /// Dispatches on MappingMode; any mode not listed throws MappingException.
        /// </summary>
        private JToken GetJiraMappedValueFor(SynchronizationContext context, FieldMapping mapping, JiraFieldMeta jiraFieldMeta, object tfsValue, JiraValue currentJiraValue, FieldMapperToJiraDefaultBehavior mappingBehavior = FieldMapperToJiraDefaultBehavior.Unspecified)
        {
            switch (mapping.MappingMode)
            {
                case MappingMode.USERMAPPER:
                    return (JToken) new UserMapTransformerFromTfsToJira(context.SynchronizationProfile, jiraFieldMeta)
                        .Transform(tfsValue);
                case MappingMode.VALUEMAPPER:
                    // Passes onlyDefault true and keeps the first token. The result is null when
                    // the value-map method returns null under NoDefault or NoEmpty.
                    return GetJiraMappedValuesForTfsFieldFromValueMap(context, mapping, jiraFieldMeta, tfsValue, currentJiraValue, mappingBehavior, true)?.FirstOrDefault();
                case MappingMode.TFS_TEXT_WHITELIST:
                case MappingMode.TFS_TEXT_REGEX:
                case MappingMode.TFS_TEXT_TRANSFORM:
                case MappingMode.CUSTOM:
                    var intermediateValue = defaultTfsValueCaster.TfsValueToIntermediateValue(context, tfsValue, mapping, jiraFieldMeta);
                    return defaultJiraValueCaster.IntermediateValueToJiraValue(context.SyncProfile, intermediateValue, mapping, jiraFieldMeta);
                default:
                    throw new MappingException($"Mapping mode {mapping.MappingMode} not yet supported", mapping);
            }
        }
        
        /// <summary>
        /// Checks run in a fixed order: empty TFS value, then resolver matches, then NoDefault,
        /// then NoEmpty, then TfsDefaultValue, then the TreePath root case, and finally an
        /// exception. A missing value map fails up front, before any lookup.
        /// </summary>
        private IEnumerable<JToken> GetJiraMappedValuesForTfsFieldFromValueMap(SynchronizationContext context, FieldMapping mapping, JiraFieldMeta jiraFieldMeta, object tfsValue, JiraValue currentJiraValue, FieldMapperToJiraDefaultBehavior mappingBehavior, bool onlyDefault = true)
        {
            if (mapping.ValueMappings == null)
            {
                throw new MappingException($"No value map available for mapping #{mapping.Id} (Jira: {mapping.JiraField}, TFS: {mapping.TfsField})");
            }

            string currentJiraStringValue;

            // An empty TFS value skips the lookup entirely. It takes TfsDefaultValue unless
            // NoDefault is set, and otherwise produces an empty intermediate value. NoEmpty is not
            // consulted on this branch.
            if (tfsValue == null || string.IsNullOrEmpty(tfsValue.ToString()))
            {
                if (mappingBehavior != FieldMapperToJiraDefaultBehavior.NoDefault && mapping.TfsDefaultValue != null)
                {
                    string value = mapping.TfsDefaultValue == "-empty-" ? null : mapping.TfsDefaultValue;
                    Log.Debug("TFS default value: " + value);
                    return EnumerableExtension.Yield(defaultJiraValueCaster.IntermediateValueToJiraValue(context.SyncProfile, new IntermediateFieldValue(value), mapping, jiraFieldMeta));
                }
                return EnumerableExtension.Yield(defaultJiraValueCaster.IntermediateValueToJiraValue(context.SyncProfile, new IntermediateFieldValue(), mapping, jiraFieldMeta));
            }
            else
            {
                // The issue's current Jira value is cast to intermediate form, and its first
                // string lets the resolver prefer a mapping that keeps the existing Jira value.
                var currentJiraValues = defaultJiraValueCaster.JiraValueToIntermediateValue(context, currentJiraValue,
                    mapping, jiraFieldMeta);
                currentJiraStringValue = currentJiraValues.Value.FirstOrDefault();
            }
            
            var matchedMapping = valueMappingResolver.GetMappingValuesForTfsValue(mapping, tfsValue.ToString(), currentJiraStringValue, onlyDefault).ToList();
            Log.Debug("Value mappings to use: " + string.Join(",", matchedMapping));
            
            if (matchedMapping.Any())
            {
                return matchedMapping.Map(valueMapping => defaultJiraValueCaster.IntermediateValueToJiraValue(context.SyncProfile, new IntermediateFieldValue(valueMapping.JiraValue), mapping, jiraFieldMeta));
            }
            // NoDefault returns null before any default is considered, so the caller gets no value
            // rather than a fallback.
            if (mappingBehavior == FieldMapperToJiraDefaultBehavior.NoDefault)
            {
                return null;
            }
            // NoEmpty suppresses only the "-empty-" default; a real default value still applies
            // below.
            if (mappingBehavior == FieldMapperToJiraDefaultBehavior.NoEmpty && mapping.TfsDefaultValue == "-empty-")
            {
                return null;
            }

            if (mapping.TfsDefaultValue != null)
            {
                string value = mapping.TfsDefaultValue == "-empty-" ? null : mapping.TfsDefaultValue;
                Log.Debug("TFS default value: " + value);
                return EnumerableExtension.Yield(defaultJiraValueCaster.IntermediateValueToJiraValue(context.SyncProfile, new IntermediateFieldValue(value), mapping, jiraFieldMeta));
            }
            // A TreePath value with no backslash, such as "Project", is a single root segment and
            // maps to an empty string. A value like "Project\Team" falls through to the exception.
            if (mapping.TfsType.Equals("TreePath"))
            {
                if (tfsValue.ToString().Split('\\').Length.Equals(1))
                {
                    return EnumerableExtension.Yield(defaultJiraValueCaster.IntermediateValueToJiraValue(context.SyncProfile, new IntermediateFieldValue(string.Empty), mapping, jiraFieldMeta));
                }
            }
            throw new MappingException("Cannot determine Jira " + mapping.JiraField + " field value: mapping mode is set"
                                       + " to Map Values, no Jira value is mapped for TFS value '" + tfsValue + "' and no default value is selected."
                                       + " Add mapping for a given value, select default value or switch mapping type to Copy Values"
                                       + " for (Jira " + mapping.JiraField + " - TFS " + mapping.TfsField + ") field mapping.", mapping);
        }

        /// <summary>
        /// Matches TfsValue with Equals, so the comparison is exact and case-sensitive. One match
        /// is returned directly. With several matches, it prefers the one whose JiraValue equals
        /// currentJiraValue, then the one marked IsDefault, and otherwise returns null. No match
        /// also returns null.
        /// </summary>
        public ValueMapping GetValueMappingForTfsValue(FieldMapping fieldMapping, string tfsValue, string currentJiraValue)
        {
            Log.Debug($"Get value mapping for TFS '{tfsValue}' and current Jira value '{currentJiraValue}'");
            var selected = fieldMapping.ValueMappings.Where(valueMapping => valueMapping.TfsValue.Equals(tfsValue)).ToList();
            if (selected.Count == 1)
            {
                return selected[0];
            }

            if (selected.Count > 1)
            {
                ValueMapping matched = selected.Find(valueMapping => valueMapping.JiraValue.Equals(currentJiraValue));
                if (matched == null)
                {
                    matched = selected.Find(valueMapping => valueMapping.IsDefault);
                }
                return matched;
            }
            return null;
        }


        /// <summary>
        /// Takes the first mapping whose JiraField equals name, in list order, and throws
        /// ArgumentException when there is none.
        /// </summary>
        private static FieldMapping GetFieldMappingForJiraName(IEnumerable<FieldMapping> mappings, string name)
        {
            FieldMapping fieldMapping = mappings.FirstOrDefault(m => name.Equals(m.JiraField));
            if (fieldMapping == null)
                throw new ArgumentException("No Jira mapping for field \"" + name + "\"");
            return fieldMapping;
        }
    }
}
