/*
 * The export shape of a field mapping. It holds both sides' field names, defaults and types, a
 * list separator, the mapping mode and direction as plain ints, an illegal-transition flag and the
 * value mappings.
 */
using ZaldaLor.Synchronizer.Domain.Entity;
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Models.Export
{
    public interface IFieldMappingExport
    {
        string JiraField { get; }
        string TfsField { get; }
        string JiraDefaultValue { get; }
        string TfsDefaultValue { get; }
        string JiraType { get; }
        string JiraCustomFieldName { get; }
        string TfsType { get; }
        string TfsListSeparator { get; }
        int MappingMode { get; }
        int MappingDirection { get; }
        bool IgnoreIllegalStateTransitions { get; }

        List<ValueMapping> ValueMappings { get; }
    }
}
