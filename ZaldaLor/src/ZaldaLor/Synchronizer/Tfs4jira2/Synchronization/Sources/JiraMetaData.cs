/*
 * Answers whether a Jira field appears in the create metadata of a named issue type. The metadata
 * is fetched through IJiraService once per sync profile Guid and kept for the life of the
 * instance.
 */
namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources
{
    using Domain.Entity;
    using log4net;
    using Models.Jira;
    using ZaldaLor.Synchronizer.Services;
    using ZaldaLor.Synchronizer.Connectors.Generic.Models;
    using ZaldaLor.Synchronizer.Domain;
    using System;
    using System.Collections.Generic;
    using System.Linq;


    public class JiraMetaData
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(JiraMetaData));

        private readonly IJiraService jiraService;
        private readonly Dictionary<Guid, JiraCreateMeta> cachedCreateMeta = new Dictionary<Guid, JiraCreateMeta>();

        public JiraMetaData(IJiraService jiraService)
        {
            this.jiraService = jiraService ?? throw new ArgumentNullException(nameof(jiraService));
        }

        public bool IssueTypeContainsField(SyncProfile syncProfile, string fieldId, string issueType)
        {
            // Field ids with either of these two prefixes are accepted without consulting the
            // metadata.
            if (fieldId.StartsWith("###TFS4JIRA###") || fieldId.StartsWith("timetracking"))
            {
                return true;
            }

            // Issue types are matched by exact, case-sensitive name; an unknown type logs a
            // warning and yields false, which excludes every mapping for it.
            var issueTypeMeta = GetCreateMeta(syncProfile).JiraIssueCreateMetas.FirstOrDefault(jType => jType.Name.Equals(issueType));

            if (issueTypeMeta == null)
            {
                Log.Warn($"issueTypeMeta of {issueType} is null for {fieldId}");
                return false;
            }

            var fieldExistsOnScreen = issueTypeMeta.JiraIssueFieldCreateMetas.Any(meta => meta.Id == fieldId);
            if (!fieldExistsOnScreen)
            {
                Log.Warn($"Jira '{issueType}' issue type does not contain field '{fieldId}'. Field '{fieldId}' may not be associated with the appropriate screen in Jira.");
            }
            return fieldExistsOnScreen;
        }

        /// <summary>
        /// The first call for a profile Guid fetches from Jira. Later calls for any profile with
        /// the same Guid reuse the stored value, even if the metadata in Jira has changed since.
        /// </summary>
        private JiraCreateMeta GetCreateMeta(SyncProfile syncProfile)
        {
            if (cachedCreateMeta.ContainsKey(syncProfile.Guid))
            {
                return cachedCreateMeta[syncProfile.Guid];
            }

            cachedCreateMeta[syncProfile.Guid] = jiraService.GetCreateMeta(syncProfile);

            return cachedCreateMeta[syncProfile.Guid];
        }
    }
}
