using System.Runtime.CompilerServices;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using FilterOperator = ZaldaLor.Synchronizer.Domain.Entity.FilterOperator;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Queries.FieldQueries
{
    /// <summary>
    /// Writes JQL conditions for each kind of field query.
    /// </summary>
    public interface IFieldConditionBuilder
    {
        /// <summary>
        /// Jql Syntax, standard condition
        /// Example "Category" = "Epic"
        /// </summary>
        string BuildCommonFieldCondition(CommonFieldQuery fieldQuery);

        /// <summary>
        /// Jql Syntax, condition for empty fields
        /// Example "Category" is not EMPTY
        /// </summary>
        string BuildCommonFieldConditionWithEmptyValue(EmptyCommonFieldQuery fieldQuery);

        /// <summary>
        /// Jql Syntax, standard condition for filter
        /// Example "customfield_XXXX = "12"
        /// </summary>
        string BuildCustomFieldCondition(CustomFieldQuery fieldQuery);

        /// <summary>
        /// Jql Syntax, condition for empty fields
        /// Example: "customfield_10006" is not EMPTY
        /// </summary>
        string BuildCustomFieldConditionWithEmptyValue(EmptyCustomFieldQuery fieldQuery);
    }

    /// <summary>
    /// One field condition of a filter.
    /// </summary>
    public interface IFieldQuery
    {
        /// <summary>
        /// Check this before building, as not every operator fits every field.
        /// </summary>
        bool SupportsOperator(FilterOperator filterOperator);

        /// <summary>
        /// The builder writes the text, so each query picks the method for its own kind.
        /// </summary>
        string BuildCondition(IFieldConditionBuilder fieldConditionBuilder);
    }
}
