/*
 * Asks FieldMapperToJira for the Jira issue type token that matches a TFS work item, passing
 * whether it is a subtask, the sync context and the stored Jira field metadata. The two methods
 * differ only in whether special values are allowed.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Mapping;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster
{
    public class TfsIssueTypeCaster
    {
        private readonly FieldMapperToJira fieldMapperToJira;
        private readonly Dictionary<string, JiraFieldMeta> fieldsMetadata;
        /// <summary>
        /// The parameterless constructor leaves both fields null; of the two methods, only
        /// FromTFSWithAllowedSpecialValues is virtual.
        /// </summary>
        public TfsIssueTypeCaster()
        {
            
        }
        public TfsIssueTypeCaster(Dictionary<string, JiraFieldMeta> fieldsMetadata, FieldMapperToJira fieldMapperToJira)
        {
            this.fieldsMetadata = fieldsMetadata;
            this.fieldMapperToJira = fieldMapperToJira ?? throw new ArgumentNullException(nameof(fieldMapperToJira));
        }

        public JToken FromTFS(IItem wi, bool isSubtask, SynchronizationContext context)
        {
            return fieldMapperToJira.GetJiraIssueType(isSubtask, context, fieldsMetadata, wi);
        }

        public virtual JToken FromTFSWithAllowedSpecialValues(IItem wi, bool isSubtask, SynchronizationContext context)
        {
            return fieldMapperToJira.GetJiraIssueType(isSubtask, context, fieldsMetadata, wi,
                allowSpecialValues: true);
        }
    }
}
