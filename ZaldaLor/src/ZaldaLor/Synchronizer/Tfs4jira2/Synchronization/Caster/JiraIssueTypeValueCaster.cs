/*
 * Works out the TFS work item type for a Jira issue by handing the issue, the stored Jira field
 * metadata and the sync context to FieldMapperToTfs, then writes that type onto a work item. The
 * mapper is required by the constructor and throws if null, while fieldsMetadata is stored as
 * given without any check.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Mapping;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster
{
    public class JiraIssueTypeValueCaster
    {
        private readonly Dictionary<string, JiraFieldMeta> fieldsMetadata;
        private readonly FieldMapperToTfs fieldMapperToTfs;

        public JiraIssueTypeValueCaster(Dictionary<string, JiraFieldMeta> fieldsMetadata, FieldMapperToTfs fieldMapperToTfs)
        {
            this.fieldsMetadata = fieldsMetadata;
            this.fieldMapperToTfs = fieldMapperToTfs ?? throw new ArgumentNullException(nameof(fieldMapperToTfs));
        }

        public string FromJira(JToken jiraIssue, SynchronizationContext context, CancellationToken cancellationToken)
        {
            return GetIssueMappedType(jiraIssue, context, cancellationToken);
        }

        private string GetIssueMappedType(JToken issue, SynchronizationContext context, CancellationToken cancellationToken)
        {
            return fieldMapperToTfs.GetTfsIssueType(context, fieldsMetadata, issue, cancellationToken);
        }

        public IItem EnsureWorkitemTypeIsSetProperly(IItem workItem, string type, SyncProfile syncProfile)
        {
            // The type is written into the profile's type field only when the profile does not use
            // the default TFS type field; otherwise the work item is returned untouched.
            if (!syncProfile.HasDefaultTfsWorkItemTypeField)
            {
                workItem.Fields[syncProfile.TfsWorkItemTypeField] = type;
            }

            return workItem;
        }
    }
}
