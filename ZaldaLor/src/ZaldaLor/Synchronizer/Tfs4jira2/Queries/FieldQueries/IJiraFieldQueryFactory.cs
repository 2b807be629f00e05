/*
 * Declares creation of a field query from a field id, the field's name, a value and a filter
 * operator.
 */
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using FilterOperator = ZaldaLor.Synchronizer.Domain.Entity.FilterOperator;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Queries.FieldQueries
{
    public interface IJiraFieldQueryFactory
    {
        IFieldQuery CreateFieldQuery(string fieldId, string fieldName, string fieldValue, FilterOperator filterOperator);
    }
}
