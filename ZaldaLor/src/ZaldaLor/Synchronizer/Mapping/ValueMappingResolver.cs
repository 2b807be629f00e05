/*
 * Picks the value mappings of a field mapping that apply to a pair of TFS and Jira values. One
 * value is the target, the side being looked up, and the other is the current value on the
 * opposite side. The two public methods differ only in which side is the target. Mappings are
 * filtered by the target, then narrowed by the current value, then by the default flag if
 * requested.
 */
using log4net;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ZaldaLor.Synchronizer.Mapping
{
    public class ValueMappingResolver
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        public IEnumerable<ValueMapping> GetMappingValuesForTfsValue(FieldMapping fieldMapping, string tfsValue, string jiraValue, bool onlyDefault)
        {
            Log.Debug("Get mapping values for TFS '" + tfsValue + "' and Jira value '" + jiraValue + "'");
            return GetMappingValues(fieldMapping, tfsValue, jiraValue, onlyDefault, IsEqualToTfsValue, IsEqualToJiraValue);
        }

        public IEnumerable<ValueMapping> GetMappingValuesForJiraValue(FieldMapping fieldMapping, string tfsValue, string jiraValue, bool onlyDefault)
        {
            Log.Debug("Get mapping values for TFS '" + tfsValue + "' and Jira value '" + jiraValue + "'");
            return GetMappingValues(fieldMapping, jiraValue, tfsValue, onlyDefault, IsEqualToJiraValue, IsEqualToTfsValue);
        }

        private bool IsEqualToTfsValue(ValueMapping valueMapping, string tfsValue)
        {
            // Comparison is ordinal and case-sensitive.
            return valueMapping.TfsValue.Equals(tfsValue);
        }

        private bool IsEqualToJiraValue(ValueMapping valueMapping, string jiraValue)
        {
            return valueMapping.JiraValue.Equals(jiraValue);
        }

        /// <summary>
        /// Suppose TFS Active maps to Jira Open and to Jira Reopened, with Reopened marked default,
        /// and TFS Active is looked up. A current Jira value of Reopened returns that mapping
        /// alone. A current value of Closed returns the default with onlyDefault set, or both
        /// mappings without it. A target that no mapping matches returns an empty sequence.
        /// </summary>
        private IEnumerable<ValueMapping> GetMappingValues(FieldMapping fieldMapping, string targetValue, string currentValue,
            bool onlyDefault, Func<ValueMapping, string, bool> targetValuePredicate, Func<ValueMapping, string, bool> currentValuePredicate)
        {
            var matchingValueMappings = fieldMapping.ValueMappings
                .Where(value => targetValuePredicate(value, targetValue)).ToList();
            Log.Debug(string.Format("Found {0} mappings.", matchingValueMappings.Count));

            if (!matchingValueMappings.Any())
            {
                return Enumerable.Empty<ValueMapping>();
            }

            // A single match is returned even if it disagrees with the current value.
            if (matchingValueMappings.Count == 1)
            {
                Log.Debug("Found one mapping for Jira value: '" + matchingValueMappings[0].JiraValue + "', TFS value: '" + matchingValueMappings[0].TfsValue + "'.");
                return matchingValueMappings;
            }

            ValueMapping matchingCurrentValue;
            if (TryGetMatchingCurrentValue(matchingValueMappings, currentValuePredicate, currentValue, out matchingCurrentValue))
            {
                Log.Debug("Found specific mapping for TFS and Jira values.");
                return matchingCurrentValue.Yield();
            }

            // This step is reached only when two or more mappings match the target and none
            // matches the current value.
            if (onlyDefault)
            {
                ValueMapping defaultMatchingValue = matchingValueMappings.Find(valueMapping => valueMapping.IsDefault);
                Log.Debug("Found default mapping for Jira: '" + matchingValueMappings[0].JiraValue + "', TFS: '" + matchingValueMappings[0].TfsValue + "'.");
                // When onlyDefault is set but no match is marked default, the result is empty.
                return defaultMatchingValue != null ? defaultMatchingValue.Yield() : Enumerable.Empty<ValueMapping>();
            }

            return matchingValueMappings;
        }

        private bool TryGetMatchingCurrentValue(IEnumerable<ValueMapping> matchingValueMappings,
            Func<ValueMapping, string, bool> currentValuePredicate, string currentValue, out ValueMapping valueMapping)
        {
            // When several mappings match the current value, the first in the field mapping's
            // order is taken.
            valueMapping = matchingValueMappings.FirstOrDefault(value => currentValuePredicate(value, currentValue));

            return valueMapping != null;
        }
    }
}
