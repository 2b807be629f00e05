/*
 * Defines a filter condition on one Jira or TFS field. Its type and operator are persisted as
 * integers behind enum-typed unmapped properties, and helper methods turn the matching and
 * operator enums into display text.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;
using ZaldaLor.Synchronizer.Models.Export;

namespace ZaldaLor.Synchronizer.Domain.Entity
{
    public static class FilterMatchingExtensions
    {
        /// <summary>
        /// Here and in the operator version below, any unlisted enum value, including an undefined
        /// cast, yields an empty string.
        /// </summary>
        public static string GetView(this FilterMatching filterMatching)
        {
            switch (filterMatching)
            {
                case FilterMatching.AtLeastOneFilter:
                    return "at least one filter";
                case FilterMatching.AllFilters:
                    return "all filters";
                default:
                    return "";
            }
        }
    }

    public static class FilterOperatorExtensions
    {
        public static string GetView(this FilterOperator filterOperator)
        {
            switch (filterOperator)
            {
                case FilterOperator.Equals:
                    return "equals";
                case FilterOperator.NotEquals:
                    return "not equals";
                case FilterOperator.StartsWith:
                    return "starts with";
                case FilterOperator.DoesntStartWith:
                    return "doesn't start with";
                case FilterOperator.Contains:
                    return "contains";
                case FilterOperator.DoesntContain:
                    return "doesn't contain";
                default:
                    return "";
            }
        }
    }

    [ExportAs(typeof(ISynchronizationFilterExport))]
    public class SynchronizationFilter : ISynchronizationFilterExport
    {
        [Key]
        public int Id { get; set; }

        [DataMember]
        public string FieldName { get; set; }

        [DataMember]
        public string FieldId { get; set; }

        [DataMember]
        public string FieldValue { get; set; }

        /// <summary>
        /// Stored column behind Type; any int round-trips through the cast, even one that names no
        /// FilterType member.
        /// </summary>
        public int TypeInt { get; set; }

        [NotMapped]
        [DataMember]
        public FilterType Type
        {
            get { return (FilterType) TypeInt; }
            set { TypeInt = (int) value; }
        }

        /// <summary>
        /// Stored column behind Operator, with the same unchecked cast.
        /// </summary>
        public int OperatorInt { get; set; }

        [NotMapped]
        [DataMember]
        public FilterOperator Operator
        {
            get { return (FilterOperator) OperatorInt; }
            set { OperatorInt = (int) value; }
        }

        /// <summary>
        /// Copies everything except Id, going through Type and Operator so the int columns are
        /// updated.
        /// </summary>
        public void Merge(SynchronizationFilter newFilter)
        {
            FieldName = newFilter.FieldName;
            FieldId = newFilter.FieldId;
            FieldValue = newFilter.FieldValue;
            Type = newFilter.Type;
            Operator = newFilter.Operator;
        }

        /// <summary>
        /// Jira filters qualify unless they use DoesntStartWith, so DoesntContain still passes; TFS
        /// filters never qualify.
        /// </summary>
        public bool IsJiraJqlCompatibleFilter()
        {
            return Type.Equals(FilterType.Jira) &&
                   !Operator.Equals(FilterOperator.DoesntStartWith);
        }

        public bool IsJiraFilter()
        {
            return Type.Equals(FilterType.Jira);
        }

        public bool IsTfsFilter()
        {
            return Type.Equals(FilterType.Tfs);
        }
    }
}
