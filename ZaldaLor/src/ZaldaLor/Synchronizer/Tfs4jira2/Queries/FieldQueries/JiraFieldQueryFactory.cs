/*
 * Chooses one of four field query types from two tests: whether the id has the customfield_
 * prefix, and whether the value is null or empty.
 */
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Extensions;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Queries.FieldQueries
{
    public class JiraFieldQueryFactory : IJiraFieldQueryFactory
    {
        public IFieldQuery CreateFieldQuery(string fieldId, string fieldName, string fieldValue, FilterOperator filterOperator)
        {
            // The prefix check ignores case, so CustomField_10 also counts as custom; a null
            // fieldId throws here.
            if (fieldId.StartsWith("customfield_", System.StringComparison.OrdinalIgnoreCase))
            {
                return CreateCustomFieldQuery(fieldId, fieldName, fieldValue, filterOperator);
            }

            return CreateCommonFieldQuery(fieldId, fieldName, fieldValue, filterOperator);
        }

        private IFieldQuery CreateCustomFieldQuery(string fieldId, string fieldName, string fieldValue, FilterOperator filterOperator)
        {
            // Empty values get the Empty variants, so the builder writes an is empty test rather
            // than comparing with ''. For example, customfield_5 with a null value becomes
            // EmptyCustomFieldQuery.
            return fieldValue.IsNullOrEmpty()
                ? (IFieldQuery) new EmptyCustomFieldQuery(fieldId, fieldName, fieldValue, filterOperator)
                : new CustomFieldQuery(fieldId, fieldName, fieldValue, filterOperator);
        }

        private IFieldQuery CreateCommonFieldQuery(string fieldId, string fieldName, string fieldValue, FilterOperator filterOperator)
        {
            return fieldValue.IsNullOrEmpty()
                ? (IFieldQuery) new EmptyCommonFieldQuery(fieldId, fieldName, fieldValue, filterOperator)
                : new CommonFieldQuery(fieldId, fieldName, fieldValue, filterOperator);
        }
    }
}
