/*
 * Handles Jira sprint fields in both directions and throws a MappingException for any field whose
 * metadata is not flagged as a sprint. Reading is handed to SprintValueCaster; writing produces a
 * JiraSprintFieldValue token.
 */
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Helpers;
using ZaldaLor.Synchronizer.Mapping;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using log4net;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
    public class JiraSprintCaster : IJiraCaster
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DefaultJiraValueCaster));


        public IntermediateFieldValue JiraValueToIntermediateValue(SynchronizationContext context, JiraValue jiraValue, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            // The factory hands out this caster only for sprint fields, so this check guards use
            // from outside the factory.
            if (fieldMeta.IsSprintField)
            {
                var caster = new SprintValueCaster();
                return caster.JiraValueToIntermediateValue(jiraValue.Value, mapping, fieldMeta);
            }
            throw new MappingException("This is not a sprint field, wrong mapping configured?", mapping);
        }

        public JToken IntermediateValueToJiraValue(SyncProfile syncProfile, IntermediateFieldValue value, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            if (fieldMeta.IsSprintField)
            {
                // MAPPING_BY_ID treats the value as a sprint id; every other mode treats it as a
                // sprint name.
                var sprintOperation = mapping.MappingMode == FieldMappingMode.MAPPING_BY_ID ? JiraSprintFieldValue.Type.SprintId : JiraSprintFieldValue.Type.SprintName;
                // Uses RawValue rather than the first list element, trimmed of surrounding
                // whitespace.
                return new JiraSprintFieldValue(value.RawValue.NullableToString().Trim(), sprintOperation);
            }
            throw new MappingException("This is not a sprint field, wrong mapping configured?", mapping);
        }
    }
}
