/*
 * Describes the create metadata of one Jira issue field: its schema, allowed values, supported
 * operations and compound-value details. It also classifies whether the field is a custom text or
 * text-area field. The schema type and the allowed-value type are small holders with no logic of
 * their own.
 */
using Microsoft.TeamFoundation.Common;
using ZaldaLor.Synchronizer.Helpers;
using System;
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Models.Jira
{
    public class JiraIssueFieldCreateMeta
    {
        public string Id;
        public string Name;
        public JiraIssueFieldSchemaCreateMeta JiraIssueFieldSchemaCreateMeta;
        public ICollection<JiraIssueFieldValueCreateMeta> JiraIssueFieldValueCreateMetas;
        public ICollection<string> Operations;
        public bool HasCompoundValue;
        public string CompoundValueAttributeName;

        private const string CUSTOM_FIELD_KEY_PREFIX = "customfield_";

        public JiraIssueFieldCreateMeta(string id, string name, JiraIssueFieldSchemaCreateMeta jiraIssueFieldSchemaCreateMeta,
            ICollection<JiraIssueFieldValueCreateMeta> jiraIssueFieldValueCreateMetas, ICollection<string> operations,
            bool hasCompoundValue, string compoundValueAttributeName)
        {
            Id = id;
            Name = name;
            JiraIssueFieldSchemaCreateMeta = jiraIssueFieldSchemaCreateMeta;
            JiraIssueFieldValueCreateMetas = jiraIssueFieldValueCreateMetas;
            HasCompoundValue = hasCompoundValue;
            CompoundValueAttributeName = compoundValueAttributeName;
            Operations = operations;
        }

        /// <summary>
        /// True only when all three checks pass: the field has a name, its id starts with
        /// "customfield_", and its schema custom type is the textfield or textarea type, ignoring
        /// case. Example: Id "customfield_10010", Name "Notes", custom type "...:textarea" gives
        /// true, while Id "summary" gives false. Id and the schema object must not be null, or this
        /// throws.
        /// </summary>
        public bool IsTextOrTextareaCustomField()
        {
            bool containsFieldName = !Name.IsNullOrEmpty();
            bool isCustomField = Id.StartsWith(CUSTOM_FIELD_KEY_PREFIX);
            string schemaCustomType = JiraIssueFieldSchemaCreateMeta.Custom.NullableToString();
            // A null custom type compares as not equal, so fields without a custom schema type are
            // rejected here.
            bool isTextOrTextareaType =
                "com.atlassian.jira.plugin.system.customfieldtypes:textfield".Equals(schemaCustomType, StringComparison.OrdinalIgnoreCase) ||
                "com.atlassian.jira.plugin.system.customfieldtypes:textarea".Equals(schemaCustomType, StringComparison.OrdinalIgnoreCase);

            return containsFieldName && isCustomField && isTextOrTextareaType;
        }

        /// <summary>
        /// The id comparison is exact and case-sensitive, and it is applied only after the
        /// text-field checks pass.
        /// </summary>
        public bool IsTextOrTextareaCustomFieldWithSpecificFieldKey(string specificFieldId)
        {
            return IsTextOrTextareaCustomField() && Id == specificFieldId;
        }
    }

    public class JiraIssueFieldSchemaCreateMeta
    {
        public string Type;
        public string Custom;
        public string Items;

        public JiraIssueFieldSchemaCreateMeta(string type, string custom, string items)
        {
            Type = type;
            Custom = custom;
            Items = items;
        }
    }

    public class JiraIssueFieldValueCreateMeta
    {
        public string Id;
        public string Name;

        public JiraIssueFieldValueCreateMeta(string id, string name)
        {
            Id = id;
            Name = name;
        }
    }
}
