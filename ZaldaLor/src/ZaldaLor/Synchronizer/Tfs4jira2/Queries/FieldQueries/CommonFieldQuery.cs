/*
 * Query for a non-custom Jira field with a value. BuildCondition hands itself to the builder's
 * common-field method, which picks the field's JQL name and escapes the value.
 */
using ZaldaLor.Synchronizer.Domain.Entity;


namespace ZaldaLor.Synchronizer.Tfs4jira2.Queries.FieldQueries
{
    public class CommonFieldQuery : FieldQuery
    {
        public CommonFieldQuery(string fieldId, string fieldName, string fieldValue, FilterOperator filterOperator) : base(fieldId, fieldName, fieldValue, filterOperator)
        {
        }

        public override string BuildCondition(IFieldConditionBuilder fieldConditionBuilder)
        {
            return fieldConditionBuilder.BuildCommonFieldCondition(this);
        }
    }
}
