/*
 * Query for a non-custom field whose value is null or empty. BuildCondition asks the builder for
 * an is or is not empty clause instead of comparing a value.
 */
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Queries.FieldQueries
{
    public class EmptyCommonFieldQuery : FieldQuery
    {
        public EmptyCommonFieldQuery(string fieldId, string fieldName, string fieldValue, FilterOperator filterOperator) : base(fieldId, fieldName, fieldValue, filterOperator)
        {
        }

        public override string BuildCondition(IFieldConditionBuilder fieldConditionBuilder)
        {
            return fieldConditionBuilder.BuildCommonFieldConditionWithEmptyValue(this);
        }
    }
}
