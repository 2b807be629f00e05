/*
 * Computes a TFS field value as an untyped object in one of two ways. One starts from a Jira value
 * and works through a list of field mappings; the other starts from a whole Jira issue JToken and
 * uses one mapping. Both also take the context, Jira field metadata keyed by string, the current
 * TFS field, a noDefault flag and a cancellation token. The alias picks the synchronizer's
 * SynchronizationContext over the System.Threading one, since both are imported.
 */
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;
using System.Collections.Generic;
using System.Threading;

namespace ZaldaLor.Synchronizer.Mapping
{
    public interface ITfsFieldValueProvider
    {
        object GetTfsFieldValue(
            SynchronizationContext context,
            List<FieldMapping> fieldMappings,
            Dictionary<string, JiraFieldMeta> jiraFieldsMeta,
            IField field,
            JiraValue jiraValue,
            bool noDefault,
            CancellationToken cancellationToken);

        /// <summary>
        /// Takes a single FieldMapping and the whole issue token, rather than a list of mappings
        /// and one JiraValue.
        /// </summary>
        object GetTfsFieldValueFromIssue(
            SynchronizationContext context,
            FieldMapping mapping,
            Dictionary<string, JiraFieldMeta> jiraFieldsMeta,
            JToken issue,
            IField currentTfsField,
            bool noDefault,
            CancellationToken cancellationToken);
    }
}
