/*
 * Immutable base for field queries: holds the id, display name, value and operator, and leaves
 * BuildCondition to subclasses, which call the matching builder method.
 */
using ZaldaLor.Synchronizer.Domain.Entity;


namespace ZaldaLor.Synchronizer.Tfs4jira2.Queries.FieldQueries
{
    public abstract class FieldQuery : IFieldQuery
    {
        public string FieldId { get; }

        public string FieldName { get; }

        public string FieldValue { get; }

        public FilterOperator Operator { get; }

        protected FieldQuery(string fieldId, string fieldName, string fieldValue, FilterOperator filterOperator)
        {
            FieldId = fieldId;
            FieldName = fieldName;
            FieldValue = fieldValue;
            Operator = filterOperator;
        }

        public abstract string BuildCondition(IFieldConditionBuilder fieldConditionBuilder);

        public bool SupportsOperator(FilterOperator filterOperator)
        {
            // Only DoesntStartWith is rejected, the one operator that the JQL operand mappings do
            // not handle.
            return filterOperator != FilterOperator.DoesntStartWith;
        }
    }
}
