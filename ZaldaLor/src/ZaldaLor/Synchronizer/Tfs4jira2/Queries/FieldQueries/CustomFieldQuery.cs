/*
 * Query for a Jira custom field with a value. BuildCondition passes itself to the builder's
 * custom-field method, which quotes and escapes both the field name and the value.
 */
using ZaldaLor.Synchronizer.Domain.Entity;


namespace ZaldaLor.Synchronizer.Tfs4jira2.Queries.FieldQueries
{
    public class CustomFieldQuery : FieldQuery
    {
        public CustomFieldQuery(string fieldId, string fieldName, string fieldValue, FilterOperator filterOperator) : base(fieldId, fieldName, fieldValue, filterOperator)
        {
        }

        public override string BuildCondition(IFieldConditionBuilder fieldConditionBuilder)
        {
            return fieldConditionBuilder.BuildCustomFieldCondition(this);
        }
    }
}
