/*
 * Query for a custom field with a null or empty value. BuildCondition passes itself to the
 * builder, which emits the quoted field name with is or is not empty.
 */
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Queries.FieldQueries
{
    public class EmptyCustomFieldQuery : FieldQuery
    {
        public EmptyCustomFieldQuery(string fieldId, string fieldName, string fieldValue, FilterOperator filterOperator) : base(fieldId, fieldName, fieldValue, filterOperator)
        {
        }

        public override string BuildCondition(IFieldConditionBuilder fieldConditionBuilder)
        {
            return fieldConditionBuilder.BuildCustomFieldConditionWithEmptyValue(this);
        }
    }
}
