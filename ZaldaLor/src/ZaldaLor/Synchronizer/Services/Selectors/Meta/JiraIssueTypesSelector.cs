/*
 * Base class for the issue type selectors. Each subclass supplies a JSON path, and
 * ExtractFromRawData turns the matched names into an Issue Type field meta sorted alphabetically.
 * No Distinct is applied, so a name matched twice appears twice.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services.Selectors.RawData;

namespace ZaldaLor.Synchronizer.Services.Selectors.Meta
{
    public abstract class JiraIssueTypesSelector : 
            Selector<JiraFieldMeta>
    {
        protected abstract string JsonPath { get; }

        protected JiraIssueTypesSelector(IFetchRawJiraData fetchRawJiraData) : base(fetchRawJiraData)
        {
        }

        protected override JiraFieldMeta ExtractFromRawData(JContainer rawData)
        {
            var issueTypes = rawData.SelectTokens(JsonPath)
                .Values<string>()
                .OrderBy(name => name)
                .Select(name => new ValueWithLabel(name));
            return CreateResult(issueTypes);
        }
        
        /// <summary>
        /// Every result offers the -skip- default, labelled Do nothing, alongside the discovered
        /// names. The values are marked as compound under the name attribute, and ToList
        /// materializes the lazy query here.
        /// </summary>
        private static JiraFieldMeta CreateResult(IEnumerable<ValueWithLabel> values)
        {
            return new JiraFieldMeta
            {
                Name = "Issue Type",
                Type = "String",
                AllowedValues = values.ToList(),
                HasCompoundValue = true,
                CompoundValueAttributeName = "name",
                AllowedDefaultValuesWithLabels = new List<ValueWithLabel>()
                {
                    new ValueWithLabel()
                    {
                        Value = "-skip-",
                        Label = "Do nothing"
                    }
                }
            };
        }

    }
}
