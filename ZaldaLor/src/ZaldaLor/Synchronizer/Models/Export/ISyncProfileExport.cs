/*
 * The export shape of a sync profile. It covers TFS and Jira connection settings, custom AD
 * settings, numeric modes and directions, filter matching, state and a query filter. It also nests
 * lists of field mappings, filters and linking configurations. Modes, directions and the interval
 * are ints, while filter matching, state and Jira project type stay enums.
 */
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Utils.Jira;
using System;
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Models.Export
{
    public interface ISyncProfileExport
    {
        Guid Guid { get; }
        string Name { get; }
        string TfsUrl { get; }
        string TfsUser { get; }
        string TfsDomain { get; }
        string TfsCollection { get; }
        string TfsProject { get; }
        string TfsJiraCustomFieldName { get; }
        string TfsJiraReporter { get; }

        string JiraUrl { get; }
        string JiraUser { get; }
        string JiraProject { get; }
        string JiraTfsCustomFieldId { get; }

        bool HostedTfs { get; }
        bool UseTfsHistory { get; }
        bool OnDemandJira { get; }
        JiraProjectType JiraProjectType { get; }

        string JiraVersion { get; }
        string TfsVersion { get; }
        bool UseCustomAdUserProperty { get; }
        string CustomAdHost { get; }
        string CustomAdLogin { get; }
        string CustomAdIdentityType { get; }

        int SyncInterval { get; }
        int ErrorhandlingMode { get; }
        int AttachmentMappingMode { get; }
        int SyncDirection { get; }
        int CommentSyncDirection { get; }
        int SubtaskSyncDirection { get; }
        string TfsLinkTypeForSubtasks { get; }
        /// <summary>
        /// Each side has its own FilterMatching value, so Jira and TFS filters can match
        /// differently.
        /// </summary>
        FilterMatching JiraFilterMatching { get; }
        FilterMatching TfsFilterMatching { get; }
        /// <summary>
        /// Because Running equals Enabled, the exported state cannot tell the two apart.
        /// </summary>
        SyncProfileState State { get; }
        List<FieldMapping> FieldMappings { get; }
        List<SynchronizationFilter> SynchronizationFilters { get; }
        List<ItemsLinkingConfiguration> ItemsLinkingConfigurations { get; }
        SynchronizationQueryFilter SynchronizationQueryFilter { get; }
    }
}
