/*
 * Turns field queries into single JQL conditions of the form field, operator, value. Common fields
 * are named by a JQL alias from the metadata or by the mapped Jira field name, and custom fields
 * by their quoted name. Values are quoted and escaped, and empty-value queries compare against the
 * empty keyword.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Mapping;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Queries.FieldQueries
{
    public class FieldConditionBuilder : IFieldConditionBuilder
    {
        private const string EMPTY_VALUE = "empty";

        private readonly IReadOnlyDictionary<string, JiraFieldMeta> fieldsMetadata;

        public FieldConditionBuilder(IReadOnlyDictionary<string, JiraFieldMeta> fieldsMetadata)
        {
            this.fieldsMetadata = fieldsMetadata ?? throw new ArgumentNullException(nameof(fieldsMetadata));
        }

        public string BuildCommonFieldCondition(CommonFieldQuery fieldQuery)
        {
            return UseJqlClauseOrFieldId(fieldQuery.FieldId) + " " + GetJqlOperand(fieldQuery.Operator) + " " + Escape(fieldQuery.FieldValue);
        }

        public string BuildCommonFieldConditionWithEmptyValue(EmptyCommonFieldQuery fieldQuery)
        {
            return UseJqlClauseOrFieldId(fieldQuery.FieldId) + " " + GetJqlOperandForEmptyValue(fieldQuery.Operator) + " " + EMPTY_VALUE;
        }

        public string BuildCustomFieldCondition(CustomFieldQuery fieldQuery)
        {
            return Escape(fieldQuery.FieldName) + " " + GetJqlOperand(fieldQuery.Operator) + " " + Escape(fieldQuery.FieldValue);
        }

        public string BuildCustomFieldConditionWithEmptyValue(EmptyCustomFieldQuery fieldQuery)
        {
            return Escape(fieldQuery.FieldName) + " " + GetJqlOperandForEmptyValue(fieldQuery.Operator) + " " + EMPTY_VALUE;
        }

        private string Escape(string value)
        {
            // Backslashes are doubled before quotes are escaped; in the other order, the backslash
            // added before each quote would itself be doubled. Example: a'b\c becomes 'a\'b\\c'. A
            // null value yields ''.
            return '\'' + value?.Replace("\\", "\\\\").Replace("'", "\\'") + '\'';
        }
        private string UseJqlClauseOrFieldId(string fieldId)
        {
            if (fieldsMetadata.TryGetValue(fieldId, out var fieldMeta))
            {
                // Uses the first JQL filter name only when the metadata lists names and the id is
                // not among them; an empty list would give null here. Otherwise, or for an unknown
                // id, the id goes through FieldMapper.
                if (fieldMeta.JqlFilterNames != null && !fieldMeta.JqlFilterNames.Contains(fieldId))
                {
                    return fieldMeta.JqlFilterNames.FirstOrDefault();
                }
            }

            return FieldMapper.ToJiraRealFieldName(fieldId);
        }

        private string GetJqlOperand(FilterOperator filterOperator)
        {
            switch (filterOperator)
            {
                case FilterOperator.Equals:
                    return "=";
                case FilterOperator.NotEquals:
                    return "!=";
                case FilterOperator.StartsWith:
                    // StartsWith falls back to the same text-search operator as Contains;
                    // DoesntStartWith reaches the default case and throws.
                    return "~";
                case FilterOperator.Contains:
                    return "~";
                case FilterOperator.DoesntContain:
                    return "!~";
                default:
                    throw new ArgumentException($@"filter operator '{filterOperator}' is not recognized ");
            }
        }

        private string GetJqlOperandForEmptyValue(FilterOperator filterOperator)
        {
            switch (filterOperator)
            {
                // Positive operators become is and negative ones is not, so NotEquals with no
                // value gives field is not empty.
                case FilterOperator.Equals:
                    return "is";
                case FilterOperator.NotEquals:
                    return "is not";
                case FilterOperator.StartsWith:
                    return "is";
                case FilterOperator.Contains:
                    return "is";
                case FilterOperator.DoesntContain:
                    return "is not";
                default:
                    throw new ArgumentException($@"filter operator '{filterOperator}' is not recognized ");
            }
        }
    }
}
