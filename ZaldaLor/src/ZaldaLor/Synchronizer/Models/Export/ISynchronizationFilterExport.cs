/*
 * The export shape of one filter: a field name and id, the value, the side it targets and the
 * operator.
 */
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Models.Export
{
    public interface ISynchronizationFilterExport
    {
        string FieldName { get; }
        string FieldId { get; }
        string FieldValue { get; }
        FilterType Type { get; }
        FilterOperator Operator { get; }
    }
}
