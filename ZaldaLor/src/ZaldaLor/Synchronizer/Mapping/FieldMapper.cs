/*
 * Decides which field mappings take part when writing a Jira issue or a TFS work item, with
 * different rules for creation and for update, and projects the chosen mappings to their Jira or
 * TFS field names. Direction flags are tested with bitwise AND, so one mapping can carry several
 * flags at once. It also turns two prefixed pseudo-field names into real Jira field names and
 * reads the mapping carried by a MappingException.
 */
namespace ZaldaLor.Synchronizer.Mapping
{
    using Domain;
    using Domain.Entity;
    using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;
    using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
    using System.Collections.Generic;
    using System.Linq;

    public static class FieldMapper
    {
        /// <summary>
        /// The result is deferred, so the filter runs again each time it is enumerated.
        /// </summary>
        public static IEnumerable<string> GetJiraFieldsMapped(IEnumerable<FieldMapping> fieldMappings, bool forCreate)
        {
            return fieldMappings
                .Where(fieldMapping => ShouldBeUsedForJiraIssue(fieldMapping, forCreate))
                .Select(fieldMapping => fieldMapping.JiraField);
        }

        /// <summary>
        /// The direction test comes first, so a mapping without the TFS_To_JIRA flag is rejected
        /// even on create. The create-only, reporter and subtask-type exclusions apply only on
        /// update. For example, System.CreatedBy to reporter with TFS_To_JIRA gives true when
        /// forCreate is true and false when it is false.
        /// </summary>
        public static bool ShouldBeUsedForJiraIssue(FieldMapping fieldMapping, bool forCreate)
        {
            // fields without direction specification (missing flags) do not get updated
            if ((fieldMapping.MappingDirection & MappingDirection.TFS_To_JIRA) == 0)
            {
                return false;
            }

            // no additional restrictions when creating an issue
            if (forCreate)
            {
                return true;
            }

            // Are unidirectional fields (creation only)
            if ((fieldMapping.MappingDirection & FieldMapping.MAPPING_DIRECTION_FOR_CREATE_ONLY) != 0)
            {
                return false;
            }

            // reporter field is unidirectional and can only be set during creation
            if ("System.CreatedBy".Equals(fieldMapping.TfsField) ||
                "reporter".Equals(fieldMapping.JiraField))
            {
                return false;
            }

            if ("###TFS4JIRA###.JIRA.subtask.System.WorkItemType".Equals(fieldMapping.TfsField) ||
                "###TFS4JIRA###.JIRA.subtask.issuetype".Equals(fieldMapping.JiraField))
            {
                return false;
            }

            return true;
        }

        public static IEnumerable<string> GetTfsFieldsMapped(List<FieldMapping> fieldMappings, bool forCreate)
        {
            return fieldMappings.Where(fieldMapping => ShouldBeUsedForTFSWorkItem(fieldMapping, forCreate))
                .Select(fieldMapping => fieldMapping.TfsField);
        }

        /// <summary>
        /// The create-only flag is checked before the direction. A mapping without the Jira_To_TFS
        /// flag is never used, and unlike the Jira check there are no reporter or subtask
        /// exclusions.
        /// </summary>
        public static bool ShouldBeUsedForTFSWorkItem(FieldMapping fieldMapping, bool forCreate)
        {
            // creation-only fields
            if (!forCreate && ((fieldMapping.MappingDirection & FieldMapping.MAPPING_DIRECTION_FOR_CREATE_ONLY) != 0))
            {
                return false;
            }

            // writable fields
            if ((fieldMapping.MappingDirection & MappingDirection.Jira_To_TFS) != 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only these two exact, case-sensitive names are translated. Any other value, including
        /// null, comes back unchanged.
        /// </summary>
        public static string ToJiraRealFieldName(string field)
        {
            if ("###TFS4JIRA###.JIRA.Status".Equals(field))
            {
                return "status";
            }

            if ("###TFS4JIRA###.JIRA.Resolution".Equals(field))
            {
                return "resolution";
            }

            return field;
        }

        /// <summary>
        /// Only the exception itself is inspected. Null, or any exception that is not a
        /// MappingException, yields null.
        /// </summary>
        public static FieldMapping GetFieldMappingFrom(System.Exception exception)
        {
            var mappingException = exception as MappingException;
            if (mappingException == null)
            {
                return null;
            }

            return mappingException.Mapping;
        }
    }
}
