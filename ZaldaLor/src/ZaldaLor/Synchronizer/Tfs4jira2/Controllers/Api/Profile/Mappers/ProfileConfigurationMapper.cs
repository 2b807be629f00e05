/*
 * Assembles the full API profile configuration from a stored SyncProfile. Scalar settings are
 * copied or cast, and each section is handed to an injected mapper. The status, subtask issue-type
 * and issue-type field mappings are pulled out of FieldMappings into their own sections by fixed
 * JiraField keys, and they are kept out of the general field list together with one more subtask
 * key. Filters are filled last, once the response exists, from one of three sources: the stored
 * query filter, legacy filters translated to JQL and WIQL, or the legacy filter lists.
 */
using System.Collections.Generic;
using System.Linq;
using ZaldaLor.Synchronizer.Domain.Entity;
using Synchronizer.WebApi.Contracts;
using Synchronizer.WebApi.Contracts.Enums;
using ZaldaLor.Synchronizer.Tfs4jira2.Queries;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers
{
    public class ProfileConfigurationMapper : IProfileConfigurationMapper
    {
        private readonly IJiraConfigurationMapper jiraConfigurationMapper;
        private readonly ITfsConfigurationMapper tfsConfigurationMapper;
        private readonly IHierarchyMapper hierarchyMapper;
        private readonly IItemTypesMappingMapper itemTypesMappingMapper;
        private readonly IFieldsMappingMapper fieldsMappingMapper;
        private readonly IStatusMappingMapper statusMappingMapper;
        private readonly IFiltersMapper filtersMapper;
        private readonly ISubtaskMappingMapper subtaskMappingMapper;
        private readonly ILinksMappingMapper linksMappingMapper;

        private readonly IJqlFilterTranslation jqlFilterTranslation;

        /// <summary>
        /// Ordinal, case-sensitive set of JiraField keys that MapToFieldsMappingDto leaves out of
        /// the general Fields list. Three of them are the keys that the Extract methods look up for
        /// their own sections.
        /// </summary>
        private readonly ISet<string> fieldMappingsToIgnore;

        public ProfileConfigurationMapper(
            IJiraConfigurationMapper jiraConfigurationMapper,
            ITfsConfigurationMapper tfsConfigurationMapper,
            IHierarchyMapper hierarchyMapper,
            IItemTypesMappingMapper itemTypesMappingMapper,
            IFieldsMappingMapper fieldsMappingMapper,
            IStatusMappingMapper statusMappingMapper,
            IFiltersMapper filtersMapper,
            ISubtaskMappingMapper subtaskMappingMapper,
            ILinksMappingMapper linksMappingMapper,
            IJqlFilterTranslation jqlFilterTranslation)
        {
            this.jiraConfigurationMapper = jiraConfigurationMapper;
            this.tfsConfigurationMapper = tfsConfigurationMapper;
            this.hierarchyMapper = hierarchyMapper;
            this.itemTypesMappingMapper = itemTypesMappingMapper;
            this.fieldsMappingMapper = fieldsMappingMapper;
            this.statusMappingMapper = statusMappingMapper;
            this.filtersMapper = filtersMapper;
            this.subtaskMappingMapper = subtaskMappingMapper;
            this.linksMappingMapper = linksMappingMapper;
            this.fieldMappingsToIgnore = new HashSet<string>
            {
                "###TFS4JIRA###.JIRA.Status",
                "###TFS4JIRA###.JIRA.subtask.issuetype",
                "###TFS4JIRA###.JIRA.subtask.System.WorkItemType",
                "issuetype"
            };
            this.jqlFilterTranslation = jqlFilterTranslation;
        }

        /// <summary>
        /// translateOldFilters matters only when the profile has no query filter; it then decides
        /// whether legacy filters are returned translated into query text or as plain lists.
        /// </summary>
        public ProfileConfigurationResponse Map(SyncProfile syncProfile, bool translateOldFilters)
        {
            var response = new ProfileConfigurationResponse
            {
                Guid = syncProfile.Guid.ToString(),
                Name = syncProfile.Name,
                State = (ProfileState)syncProfile.State,
                SyncInterval = syncProfile.SyncInterval,
                SyncDirection = (global::Synchronizer.WebApi.Contracts.Enums.SynchronizationDirection)syncProfile.SyncDirection,
                JiraConfiguration = jiraConfigurationMapper.Map(syncProfile),
                TfsConfiguration = tfsConfigurationMapper.Map(syncProfile),
                CustomJiraFieldIdForTfsWorkItemId = syncProfile.JiraTfsCustomFieldId,
                CustomTfsFieldNameForJiraIssueKey = syncProfile.TfsJiraCustomFieldName,
                CommentsSynchronizationDirection = (SynchronizationDirectionWithDoNotSync)syncProfile.CommentSyncDirection,
                AttachmentsSynchronizationDirection = (SynchronizationDirectionWithDoNotSync)syncProfile.AttachmentMappingMode,
                HyperLinksSynchronizationDirection = (SynchronizationDirectionWithDoNotSync)syncProfile.RemoteLinksMappingMode,
                SubtaskSynchronizationDirection = (SynchronizationDirectionWithDoNotSync)syncProfile.SubtaskSyncDirection,
                Links = MapToLinksMappingDto(syncProfile),
                Fields = MapToFieldsMappingDto(syncProfile),
                Statuses = ExtractStatusMappingDto(syncProfile),
                Subtasks = ExtractSubtaskMappingDto(syncProfile),
                Hierarchy = hierarchyMapper.Map(syncProfile),
                ItemTypes = ExtractItemTypesMappingDto(syncProfile),
                ActiveDirectoryConfiguration = ExtractActiveDirectoryConfiguration(syncProfile)
            };
            // Runs after the initializer because it sets either QueryFilter or the two legacy
            // lists on the finished response, never both.
            SetUpFiltersDataInResponse(response, syncProfile, translateOldFilters);
            return response;
        }

        private void SetUpFiltersDataInResponse(ProfileConfigurationResponse response, SyncProfile syncProfile, bool translateOldFilters)
        {
            // A stored query filter is used regardless of translateOldFilters.
            if (syncProfile.SynchronizationQueryFilter != null)
            {
                response.QueryFilter = this.ExtractQueryFilterMappingDto(syncProfile);
            }
            else if (translateOldFilters)
            {
                // The Jira text comes from the injected translator, and the Azure text comes from
                // the static WIQL translation over the legacy filters and the profile's TFS match
                // setting.
                var jiraJql = jqlFilterTranslation.PrepareJql(syncProfile);
                var azureWiql = WiqlFilterTranslation.Process(syncProfile.SynchronizationFilters, syncProfile.TfsFilterMatching);

                response.QueryFilter = new QueryFilter
                {
                    JiraFilteringEnabled = !string.IsNullOrEmpty(jiraJql),
                    AzureFilteringEnabled = !string.IsNullOrEmpty(azureWiql),
                    JqlFilterText = jiraJql,
                    WiqlFilterText = azureWiql
                };
            }
            else
            {
                // JiraFilters and TfsFilters are filled only here, and QueryFilter stays unset in
                // this branch.
                response.JiraFilters = ExtractJiraFiltersMappingDto(syncProfile);
                response.TfsFilters = ExtractTfsFiltersMappingDto(syncProfile);
            }
        }

        /// <summary>
        /// Only the first linking configuration is read. With none, an empty list is returned, and
        /// the Count check keeps index zero from throwing.
        /// </summary>
        private IReadOnlyCollection<LinksMapping> MapToLinksMappingDto(SyncProfile syncProfile)
        {
            if (syncProfile.ItemsLinkingConfigurations.Count == 0)
            {
                return new List<LinksMapping>();
            }

            return syncProfile.ItemsLinkingConfigurations[0].LinkTypesMappings.Map(linksMappingMapper.Map).ToList();
        }

        private IReadOnlyCollection<FieldsMapping> MapToFieldsMappingDto(SyncProfile syncProfile)
        {
            // Entries whose JiraField is in fieldMappingsToIgnore are dropped, so they appear only
            // in their dedicated sections.
            return syncProfile.FieldMappings.Where(mapping => 
            {
                return !fieldMappingsToIgnore.Contains(mapping.JiraField);
            })
            .Map(fieldsMappingMapper.Map).ToList();
        }

        /// <summary>
        /// List.Find returns the first mapping with the status key, so any duplicate is ignored.
        /// With none, an empty StatusMapping is returned, so the response section is never null.
        /// </summary>
        private StatusMapping ExtractStatusMappingDto(SyncProfile syncProfile)
        {
            var statusMapping = syncProfile.FieldMappings.Find(mapping =>
            {
                return mapping.JiraField == "###TFS4JIRA###.JIRA.Status";
            });

            if (statusMapping != null)
            {
                return statusMappingMapper.Map(statusMapping);
            }

            return new StatusMapping();
        }

        /// <summary>
        /// Same first-match lookup for the subtask issue-type key; the profile is also passed
        /// because the subtask section needs its TFS link type.
        /// </summary>
        private SubtaskMapping ExtractSubtaskMappingDto(SyncProfile syncProfile)
        {
            var subtaskMapping = syncProfile.FieldMappings.Find(mapping =>
            {
                return mapping.JiraField == "###TFS4JIRA###.JIRA.subtask.issuetype";
            });

            if (subtaskMapping != null)
            {
                return subtaskMappingMapper.Map(subtaskMapping, syncProfile);
            }

            return new SubtaskMapping();
        }

        /// <summary>
        /// First-match lookup for the plain "issuetype" key, falling back to an empty
        /// ItemTypesMapping.
        /// </summary>
        private ItemTypesMapping ExtractItemTypesMappingDto(SyncProfile syncProfile)
        {
            var itemTypeMapping = syncProfile.FieldMappings.Find(mapping =>
            {
                return mapping.JiraField == "issuetype";
            });

            if (itemTypeMapping != null)
            {
                return itemTypesMappingMapper.Map(itemTypeMapping);
            }

            return new ItemTypesMapping();
        }

        /// <summary>
        /// Keeps only Jira-type legacy filters. The null result for a profile with a query filter
        /// is not reached from SetUpFiltersDataInResponse, which calls this only when the query
        /// filter is null.
        /// </summary>
        private IReadOnlyCollection<Filter> ExtractJiraFiltersMappingDto(SyncProfile syncProfile)
        {
            if (syncProfile.SynchronizationQueryFilter == null)
            {
                return syncProfile.SynchronizationFilters.Where(filter =>
                {
                    return filter.Type == FilterType.Jira;
                })
                .Map(filtersMapper.Map).ToList();
            }

            return null;
        }

        /// <summary>
        /// TFS counterpart of ExtractJiraFiltersMappingDto, keeping only Tfs-type filters.
        /// </summary>
        private IReadOnlyCollection<Filter> ExtractTfsFiltersMappingDto(SyncProfile syncProfile)
        {
            if (syncProfile.SynchronizationQueryFilter == null)
            {
                return syncProfile.SynchronizationFilters.Where(filter =>
                {
                    return filter.Type == FilterType.Tfs;
                })
                .Map(filtersMapper.Map).ToList();
            }

            return null;
        }

        /// <summary>
        /// Copies the stored query filter's enabled flags and texts unchanged, and returns null
        /// when the profile has none.
        /// </summary>
        private QueryFilter ExtractQueryFilterMappingDto(SyncProfile syncProfile)
        {
            var queryFilter = syncProfile.SynchronizationQueryFilter;

            if (queryFilter == null)
            {
                return null;
            }

            return new QueryFilter
            {
                AzureFilteringEnabled = queryFilter.AzureFilteringEnabled,
                JiraFilteringEnabled = queryFilter.JiraFilteringEnabled,
                JqlFilterText = queryFilter.JqlFilterText,
                WiqlFilterText = queryFilter.WiqlFilterText
            };
        }

        /// <summary>
        /// Always returns an object, even when the profile's custom AD fields are empty, and
        /// renames host, login and identity type to the API names.
        /// </summary>
        private ActiveDirectoryConfiguration ExtractActiveDirectoryConfiguration(SyncProfile syncProfile)
        {
            return new ActiveDirectoryConfiguration
            {
                ActiveDirectoryServer = syncProfile.CustomAdHost,
                Username = syncProfile.CustomAdLogin,
                AttributeName = syncProfile.CustomAdIdentityType,
                UseCustomUserNameAttribute = syncProfile.UseCustomAdUserProperty
            };
        }
    }
}
