/*
 * Base for selectors that turn raw Jira data into issue-type field metadata. Each subclass
 * supplies only a JSONPath. The string names that path matches are sorted, wrapped as
 * ValueWithLabel entries and placed in an otherwise fixed JiraFieldMeta.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services.Selectors.RawData;

namespace ZaldaLor.Synchronizer.Services.Selectors.Meta {
    public abstract class JiraIssueTypeSelector : Selector<JiraFieldMeta> {
        protected JiraIssueTypeSelector(IFetchRawJiraData fetchRawJiraData) : base(fetchRawJiraData) { }

        protected abstract string JsonPath { get; }

        protected override JiraFieldMeta ExtractFromRawData(
            JContainer rawData) {
            // Names are sorted with the default string comparer, so the order of the list does not
            // depend on their order in the raw data. When nothing matches, the list of allowed
            // values is empty.
            return CreateResult(rawData
                                .SelectTokens(JsonPath)
                                .Values<string>()
                                .OrderBy(name => name)
                                .Select(name => new ValueWithLabel(name)));
        }

        private static JiraFieldMeta CreateResult(
            IEnumerable < ValueWithLabel > values)
        {
            // Every field except AllowedValues is fixed, and the only default offered is the
            // -skip- value labelled Do nothing.
            return new JiraFieldMeta {
                Name = "Issue Type",
                Type = "String",
                AllowedValues = values.ToList(),
                HasCompoundValue = true,
                CompoundValueAttributeName = "name",
                AllowedDefaultValuesWithLabels =
                    new List<ValueWithLabel> { new ValueWithLabel {
                            Value = "-skip-",
                            Label = "Do nothing"
                        }
                    }
            };
        }
    }
}
