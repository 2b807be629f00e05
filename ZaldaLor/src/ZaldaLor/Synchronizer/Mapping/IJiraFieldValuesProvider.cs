/*
 * Builds the Jira JSON values for one field and returns a sequence of JTokens rather than a single
 * one. It works from a synchronization context, the field mappings, Jira field metadata keyed by
 * string, the raw value and the current Jira value.
 */
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Fetching;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Mapping
{
    public interface IJiraFieldValuesProvider
    {
        IEnumerable<JToken> GetAllJiraFieldValues(
            SynchronizationContext context,
            IEnumerable<FieldMapping> fieldMappings,
            Dictionary<string, JiraFieldMeta> fieldsMeta,
            string fieldName,
            object value,
            JiraValue currentJiraValue);
    }
}
