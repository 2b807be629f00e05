/*
 * Moves a sync profile's user-field value mappings into a new user mappings configuration. Migrate
 * builds that configuration first; only for profiles with OnDemandJira set does it then enrich the
 * field mappings through a separate enricher. To build the configuration, it picks the field
 * mappings that are Jira user fields, TFS user-name fields according to the field meta source, and
 * in MAP_VALUES mode. Their value mappings become deduplicated user mappings saved under the new
 * configuration's Id, defaults are copied from the highest-priority mapping, and the configuration
 * is saved. As the last step, those same field mappings are switched to USER_MAP in the database.
 */
using System.Collections.Generic;
using System.Linq;
using log4net;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Db;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.UserProviders;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Extensions;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Sources;
using System.Threading;
using Microsoft.VisualStudio.Services.Common;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Migrations.UserMappings
{
    public class ValueMappingsToUserMappingsConfiguration
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ValueMappingsToUserMappingsConfiguration));

        private readonly UserMappingsConfigurationRepository userMappingsConfigurationRepository;
        private readonly UserMappingRepository userMappingRepository;
        private readonly JiraUsersProvider jiraUsersProvider;
        private readonly TfsFieldMetaSourceFactory tfsFieldMetaSourceFactory;
        private readonly IConfigService configService;

        public ValueMappingsToUserMappingsConfiguration(UserMappingsConfigurationRepository userMappingsConfigurationRepository,
            UserMappingRepository userMappingRepository,
            JiraUsersProvider jiraUsersProvider,
            TfsFieldMetaSourceFactory tfsFieldMetaSourceFactory,
            IConfigService configService)
        {
            this.userMappingsConfigurationRepository = userMappingsConfigurationRepository;
            this.userMappingRepository = userMappingRepository;
            this.jiraUsersProvider = jiraUsersProvider;
            // Only the factory and the config service are checked for null; the repositories and
            // the users provider are stored exactly as given.
            this.tfsFieldMetaSourceFactory = tfsFieldMetaSourceFactory
                                             ?? throw new System.ArgumentNullException(nameof(tfsFieldMetaSourceFactory));
            this.configService = configService ?? throw new System.ArgumentNullException(nameof(configService));
        }

        public void Migrate(SyncProfile syncProfile)
        {
            Log.Info($"Creating UsersMappingsConfiguration for {syncProfile}");
            CreateUserMappingsConfiguration(syncProfile);
            if (syncProfile.OnDemandJira)
            {
                FieldMappingsWithMapValuesEnricher fieldMappingsWithMapValuesEnricher = new FieldMappingsWithMapValuesEnricher(syncProfile, jiraUsersProvider, tfsFieldMetaSourceFactory, configService);
                fieldMappingsWithMapValuesEnricher.Enrich();
            }
        }

        private void CreateUserMappingsConfiguration(SyncProfile syncProfile)
        {
            // The meta source is built once and then reused by the filter below for every field
            // mapping.
            var tfsFieldMetaSource = tfsFieldMetaSourceFactory.GetFieldMetaSource(new SynchronizationProfile(syncProfile), configService);

            UserMappingsConfiguration userMappingsConfiguration = userMappingsConfigurationRepository.CreateNewConfigurationForSyncProfile(syncProfile.Guid);
            // All three conditions must hold for a mapping to be kept. IsTfsUserNameField is given
            // CancellationToken.None, so this lookup cannot be cancelled.
            List<FieldMapping> userFieldMappings = syncProfile.FieldMappings
                .Filter(fieldMapping => fieldMapping.IsJiraFieldUserField)
                .Filter(fieldMapping => tfsFieldMetaSource.IsTfsUserNameField(fieldMapping, CancellationToken.None))
                .Filter(fieldMapping => fieldMapping.MappingMode == MappingMode.MAP_VALUES)
                .ToList();

            // Each deduplicated user mapping is saved under the Id of the configuration that
            // CreateNewConfigurationForSyncProfile returned just above.
            ConvertFieldMappingsToUserMappings(userMappingsConfiguration, userFieldMappings)
                .ForEach(userMapping => userMappingRepository.Save(userMappingsConfiguration.Id, userMapping));

            // The defaults are set on the in-memory configuration before the Save on the next
            // line, so they are stored with it.
            AttempToCopyDefaultValues(userFieldMappings, userMappingsConfiguration);
            userMappingsConfigurationRepository.Save(userMappingsConfiguration);
            SetUserMapModeForFieldMappings(userFieldMappings);
        }

        private void SetUserMapModeForFieldMappings(List<FieldMapping> fieldMappingsBeingUserFieldMappings)
        {
            // A fresh context looks up each mapping by Id and changes the tracked entity, not the
            // object in the list. A single SaveChanges then writes all the mode changes together.
            // If Find returns null for an Id, the assignment throws.
            using (var dbContext = DbContextProvider.GetContext())
            {
                fieldMappingsBeingUserFieldMappings.ForEach(mapping => dbContext.FieldMappings.Find(mapping.Id).MappingMode = MappingMode.USER_MAP);
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Only the first mapping after sorting is used. Its JiraDefaultValue becomes the
        /// configuration's DefaultTfsUserDisplayName, and its TfsDefaultValue feeds the Jira-side
        /// defaults. A null or empty value leaves the matching setting unchanged, and an empty list
        /// returns early with nothing set.
        /// </summary>
        public void AttempToCopyDefaultValues(List<FieldMapping> userFieldMappings, UserMappingsConfiguration userMappingsConfiguration)
        {
            List<FieldMapping> targetFieldMappings = GetFieldMappingsOnlyWithMapValuesModeAndSortByPriority(userFieldMappings);

            if (!targetFieldMappings.Any())
            {
                return;
            }

            FieldMapping userFieldMapping = targetFieldMappings[ 0 ];

            if (!string.IsNullOrEmpty(userFieldMapping.JiraDefaultValue))
            {
                userMappingsConfiguration.DefaultTfsUserDisplayName = userFieldMapping.JiraDefaultValue;
            }

            if (!string.IsNullOrEmpty(userFieldMapping.TfsDefaultValue))
            {
                SetJiraDefaultValue(userMappingsConfiguration, userFieldMapping);
            }
        }

        /// <summary>
        /// Keeps only the mappings with IsUsingMappingValuesMode set, then sorts them in place so
        /// that assignee mappings come first. List.Sort is not stable, so the order of mappings
        /// that compare equal is not kept.
        /// </summary>
        public List<FieldMapping> GetFieldMappingsOnlyWithMapValuesModeAndSortByPriority(List<FieldMapping> userFieldMappings)
        {
            var targetFieldMappings = userFieldMappings
                .Filter(userFieldMapping => userFieldMapping.IsUsingMappingValuesMode).ToList();

            targetFieldMappings.Sort(CompareFieldMappings);

            return targetFieldMappings;
        }

        /// <summary>
        /// Assignee mappings in value-map mode come before all others, then mappings in value-map
        /// mode before those not in it; everything else compares as 0. For example, an assignee
        /// value-map mapping A against a plain value-map mapping B returns -1, so A sorts first.
        /// After the filter in GetFieldMappingsOnlyWithMapValuesModeAndSortByPriority, only the
        /// assignee checks can tell mappings apart.
        /// </summary>
        public int CompareFieldMappings(FieldMapping mappingA, FieldMapping mappingB)
        {
            if (mappingA.IsAssigneeMappingWithValueMapMode && !mappingB.IsAssigneeMappingWithValueMapMode)
            {
                return -1;
            }
            if (!mappingA.IsAssigneeMappingWithValueMapMode && mappingB.IsAssigneeMappingWithValueMapMode)
            {
                return 1;
            }
            if (mappingA.IsUsingMappingValuesMode && !mappingB.IsUsingMappingValuesMode)
            {
                return -1;
            }
            if (!mappingA.IsUsingMappingValuesMode && mappingB.IsUsingMappingValuesMode)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Distinct keeps the first of any items it counts as equal. With the comparer below, a
        /// mapping ("ann", "Ann A") followed by ("ann", "Ann B") keeps only the first, because both
        /// have the Jira username "ann".
        /// </summary>
        public IEnumerable<UserMapping> GetUniqUserMappings(IEnumerable<UserMapping> userMappingsWithPotentialDuplicates)
        {
            return userMappingsWithPotentialDuplicates.Distinct(new UserMappingEqualityComparer()).ToList();
        }

        /// <summary>
        /// A special TFS default value is copied to all of the configuration's Jira defaults; any
        /// other value sets only DefaultJiraUsername.
        /// </summary>
        private void SetJiraDefaultValue(UserMappingsConfiguration userMappingsConfiguration, FieldMapping userFieldMapping)
        {
            if (userFieldMapping.IsTfsDefaultSpecialValue)
            {
                userMappingsConfiguration.AssignToAllJiraDefaultsSameValue(userFieldMapping.TfsDefaultValue);
            }
            else
            {
                userMappingsConfiguration.DefaultJiraUsername = userFieldMapping.TfsDefaultValue;
            }
        }

        /// <summary>
        /// Flattens the value mappings of every field mapping. Each one becomes a UserMapping with
        /// its Jira value as the Jira username and its TFS value as the TFS display name, and the
        /// results are then deduplicated across all fields.
        /// </summary>
        private IEnumerable<UserMapping> ConvertFieldMappingsToUserMappings(UserMappingsConfiguration userMappingsConfiguration, IList<FieldMapping> userFieldMappings)
        {
            var userMappingsWithPotentialDuplicates = userFieldMappings
                .SelectMany(userFieldMapping => userFieldMapping.ValueMappings)
                .Select(valueMapping => new UserMapping(valueMapping.JiraValue, valueMapping.TfsValue, userMappingsConfiguration));

            return GetUniqUserMappings(userMappingsWithPotentialDuplicates);
        }

        private class UserMappingEqualityComparer : IEqualityComparer<UserMapping>
        {
            /// <summary>
            /// Returning the same hash for every item puts them all in one bucket, so Distinct
            /// decides every match through Equals alone.
            /// </summary>
            private const int FIXED_VALUE_TO_IGNORE_HASHCODE_COMPARISON = 0;

            public bool Equals(UserMapping a, UserMapping b)
            {
                // Two mappings match if they share a non-empty Jira username or a non-empty TFS
                // display name, compared ordinally and case-sensitively. Because either field is
                // enough, results depend on input order. For example, A and B share a Jira
                // username and B and C share a display name, but A and C may share neither. Only
                // the emptiness of a's values is checked here.
                bool userJiraUsernamesEquals = !string.IsNullOrEmpty(a.JiraUsername) && a.JiraUsername.Equals(b.JiraUsername);
                bool userTfsUserDisplayNamesEquals =
                    !string.IsNullOrEmpty(a.TfsUserDisplayName) && a.TfsUserDisplayName.Equals(b.TfsUserDisplayName);
                return userJiraUsernamesEquals || userTfsUserDisplayNamesEquals;
            }

            public int GetHashCode(UserMapping obj)
            {
                return FIXED_VALUE_TO_IGNORE_HASHCODE_COMPARISON;
            }
        }
    }
}
