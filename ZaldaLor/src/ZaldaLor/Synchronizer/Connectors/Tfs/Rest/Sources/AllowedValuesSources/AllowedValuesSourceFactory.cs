/*
 * Chooses which allowed-values source backs a TFS field, based on its field mapping and field
 * metadata. The checks run in a fixed order and the first match wins: tree-path mapping, then
 * user-name field, then work item type fields, then Boolean fields. Every other field falls back
 * to a source that reads allowed values from each work item type the profile maps. That fallback
 * is fed by the profile's type mappings and a default type derived from its Jira default value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources.IterationPathSource;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources.AllowedValuesSources
{
    public class AllowedValuesSourceFactory
    {
        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;
        readonly TfsUsersViewSourceFactory tfsUsersViewSourceFactory;
        private readonly TfsRestIterationPathViewSource tfsRestIterationPathViewSource;
        public AllowedValuesSourceFactory(ITfsRestConnectionFactory tfsRestConnectionFactory, TfsUsersViewSourceFactory tfsUsersViewSourceFactory, TfsRestIterationPathViewSource tfsRestIterationPathViewSource)
        {
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException("tfsRestConnectionFactory");
            this.tfsUsersViewSourceFactory = tfsUsersViewSourceFactory ?? throw new ArgumentNullException("tfsUsersViewSourceFactory");
            this.tfsRestIterationPathViewSource = tfsRestIterationPathViewSource ?? throw new ArgumentNullException("tfsRestIterationPathViewSource");
        }

        public IAllowedValuesSource GetAllowedValuesSource(TfsFieldMeta meta, FieldMapping mapping, SynchronizationProfile synchronizationProfile, IConfigService configService)
        {
            // Order matters. A field that is both tree-path mapped and a user-name field gets the
            // iteration path source.
            if (mapping.IsTreePathMapping)
            {
                return new IterationPathAllowedValuesSource(tfsRestIterationPathViewSource);
            } else if (meta.IsUserNameField)
            {
                return new UserAllowedValuesSource(synchronizationProfile.TfsCredentials, tfsUsersViewSourceFactory, configService);
            }
            else if (IsTypesOrSubTasksMapping(mapping))
            {
                return new TypeAllowedValuesSource(synchronizationProfile.TfsCredentials, tfsRestConnectionFactory);
            }
            else if ("Boolean".Equals(meta.Type))
            {
                return new BooleanAllowedValuesSource();
            }

            // Collects the value mappings of every work-item-type field mapping in the profile, so
            // every mapped TFS type is queried, not just those of the first mapping.
            var mappedTypes = GetMappedTypesFromSynchProfile(synchronizationProfile);
            var defaultWorkItemType = GetDefaultWorkItemType(synchronizationProfile);

            return new FieldInstanceAllowedValuesSource(meta, mappedTypes, defaultWorkItemType, synchronizationProfile.TfsCredentials, tfsRestConnectionFactory);
        }

        private static IEnumerable<ValueMapping> GetMappedTypesFromSynchProfile(SynchronizationProfile synchronizationProfile)
        {
            return synchronizationProfile
                .FieldMappings
                .Where(fieldMapping => fieldMapping.IsWorkItemTypeMapping)
                .SelectMany(fieldMapping => fieldMapping.ValueMappings);
        }

        /// <summary>
        /// Only the first work-item-type mapping's Jira default value counts. The result is null if
        /// the profile has no such mapping. The three marker values become "", which
        /// FieldInstanceAllowedValuesSource treats as "no default type".
        /// </summary>
        private string GetDefaultWorkItemType(SynchronizationProfile synchronizationProfile)
        {
            var defaultWorkItemType = synchronizationProfile
                .FieldMappings.FirstOrDefault(fieldMapping => fieldMapping.IsWorkItemTypeMapping)?.JiraDefaultValue;

            if (
                "-skip-".Equals(defaultWorkItemType) ||
                "-error-".Equals(defaultWorkItemType) ||
                "-empty-".Equals(defaultWorkItemType))
            {
                return "";
            }

            return defaultWorkItemType;
        }

        /// <summary>
        /// True only for an exact match with one of the two field names: the plain work item type
        /// field or its subtask variant.
        /// </summary>
        private static bool IsTypesOrSubTasksMapping(FieldMapping mapping)
        {
            return "System.WorkItemType".Equals(mapping.TfsField) || "###TFS4JIRA###.JIRA.subtask.System.WorkItemType".Equals(mapping.TfsField);
        }
    }
}
