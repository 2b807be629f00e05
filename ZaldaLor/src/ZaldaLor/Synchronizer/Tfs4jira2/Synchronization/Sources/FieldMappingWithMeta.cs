/*
 * Picks the FieldMapping from a sync profile that applies to one field of a given work item and
 * Jira issue type. Lookups go by TFS field id or by Jira field id. Both keep only mappings whose
 * Jira field JiraMetaData reports for the issue type and whose TFS field exists on the work item,
 * then prefer a default mapping. The JToken overloads read the issue type name from the issue and
 * delegate.
 */
namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources
{
    using Domain.Entity;
    using log4net;
    using Newtonsoft.Json.Linq;
    using ZaldaLor.Synchronizer.Connectors.Generic.Models;
    using System.Linq;


    public class FieldMappingWithMeta
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FieldMappingWithMeta));

        private readonly SyncProfile syncProfile;
        private readonly JiraMetaData jiraMetaData;

        public FieldMappingWithMeta(SyncProfile syncProfile, JiraMetaData jiraMetaData)
        {
            this.syncProfile = syncProfile;
            this.jiraMetaData = jiraMetaData;
        }

        /// <summary>
        /// Gets the mapping based on TFS field name.
        /// </summary>
        public LanguageExt.Option<FieldMapping> MappingForTfsField(IItem workItem, JToken issue, string tfsFieldId)
        {
            string issueType = GetIssueType(issue);

            return MappingForTfsField(workItem, issueType, tfsFieldId);
        }

        /// <summary>
        /// Gets the mapping based on TFS field name.
        /// </summary>
        public LanguageExt.Option<FieldMapping> MappingForTfsField(IItem workItem, string issueType, string tfsFieldId)
        {
            // Example: if two mappings for the same TFS field pass the filters and only one has
            // IsDefault true, OrderByDescending puts true first and that one is returned. When
            // none pass, FirstOrDefault yields null, which becomes None.
            return syncProfile.FieldMappings
                .Where(m => tfsFieldId.Equals(m.TfsField))
                .Filter(m => jiraMetaData.IssueTypeContainsField(syncProfile, m.JiraField, issueType)) //IMPORTANT extra check in case of inheritance(cascading) screen schemes
                .Filter(m => workItem.Fields.Contains(m.TfsField))
                .OrderByDescending(m => m.IsDefault)
                .FirstOrDefault();
        }

        /// <summary>
        /// Gets the mapping based on Jira field name.
        /// </summary>
        public LanguageExt.Option<FieldMapping> MappingForJiraField(IItem workItem, JToken issue, string jiraFieldId)
        {
            string issueType = GetIssueType(issue);

            Log.Debug("MappingForJiraField for issueType: " + issueType);

            return MappingForJiraField(workItem, issueType, jiraFieldId);
        }

        /// <summary>
        /// Gets the mapping based on Jira field name.
        /// </summary>
        public LanguageExt.Option<FieldMapping> MappingForJiraField(IItem workItem, string issueType, string jiraFieldId)
        {
            // Same selection as the TFS-keyed lookup, except the work item check goes through
            // WorkItemContainsField, which logs each mapping dropped for a missing TFS field.
            return syncProfile.FieldMappings
                .Where(m => jiraFieldId.Equals(m.JiraField))
                .Filter(m => jiraMetaData.IssueTypeContainsField(syncProfile, m.JiraField, issueType)) //IMPORTANT extra check in case of inheritance(cascading) screen schemes
                .Filter(m => WorkItemContainsField(workItem, m))
                .OrderByDescending(m => m.IsDefault)
                .FirstOrDefault();
        }

        private static bool WorkItemContainsField(IItem workItem, FieldMapping m)
        {
            bool containsField = workItem.Fields.Contains(m.TfsField);
            if (!containsField) Log.Debug($"Workitem #{workItem.Id} does not contain {m.TfsField}!");
            return containsField;
        }

        /// <summary>
        /// Expects fields.issuetype.name to exist; a JObject returns null for a missing property,
        /// so the next index throws NullReferenceException rather than yielding a value.
        /// </summary>
        private string GetIssueType(JToken issue)
        {
            return issue["fields"]["issuetype"]["name"].Value<string>();
        }
    }
}
