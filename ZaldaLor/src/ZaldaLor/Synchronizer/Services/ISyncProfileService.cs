/*
 * Declares persistence and editing of SyncProfile records. This covers lookup, save, enabling and
 * deletion; field and value mappings; synchronization and query filters; forced-sync marks and
 * stored errors; and access to the database and settings contexts. Most members take the
 * SyncProfile object itself, while the filter members take only its Guid.
 */
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using LanguageExt;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Models;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Services
{
    public interface ISyncProfileService
    {
        SyncProfile Get(Guid guid);
        void Add(SyncProfile profile);
        ICollection<SyncProfile> GetAll(CancellationToken cancellationToken);
        ICollection<Guid> GetAllIds(CancellationToken cancellationToken);
        void Delete(SyncProfile profile);
        void SetEnabled(SyncProfile profile, bool enabled);
        void UpdateLastScanDates(SyncProfile profile, DateTime lastAttemptedScanDate, bool wasSuccessful);
        void Save(SyncProfile profile);
        SyncProfile CreateNewSyncProfileBasedOnExisting(SyncProfile oldSyncProfile, string newSyncProfileName, bool enableNewSyncProfile);
        void AddDefaultMappings(SyncProfile profile, CancellationToken cancellationToken);
        void AddDefaultSubtasksMappingIfAbsent(SyncProfile profile, CancellationToken cancellationToken);
        /// <summary>
        /// Returns the created FieldMapping. RemoveMapping, by contrast, identifies a mapping by
        /// its int id.
        /// </summary>
        FieldMapping AddMapping(SyncProfile profile, string jiraField, string tfsField, CancellationToken cancellationToken);
        SynchronizationFilter AddSynchronizationFilter(Guid profileGuid, SynchronizationFilter filter);
        void RemoveSynchronizationFilter(Guid profileGuid, int filterId);
        void RemoveAllSynchronizationFilters(Guid profileGuid);
        SyncProfile RemoveMapping(SyncProfile profile, int mappingId);
        void RemoveAllMappings(SyncProfile profile);
        ValueMapping AddValueMappingToMapping(SyncProfile profile, FieldMapping fieldMapping, string jiraValue, string tfsValue, bool allowDuplicates);
        /// <summary>
        /// Takes an array of value-mapping ids, so several can be removed in one call, and returns
        /// the FieldMapping.
        /// </summary>
        FieldMapping RemoveValueMappingFromMapping(SyncProfile profile, FieldMapping fieldMapping, int[] ids);
        FieldMapping SetDefaultValueMapping(SyncProfile profile, FieldMapping mapping, int defaultMappingId);
        FieldMapping SetFieldMappingAsDefault(SyncProfile profile, int mappingId);
        /// <summary>
        /// The mode arrives as a plain int, as does the direction below, so the compiler does not
        /// restrict either to defined values.
        /// </summary>
        void SetMappingMode(SyncProfile profile, FieldMapping fieldMapping, int mode);
        void SetMappingJiraDefault(SyncProfile profile, FieldMapping fieldMapping, string value);
        void SetMappingTfsDefault(SyncProfile profile, FieldMapping fieldMapping, string value);
        void SetMappingDirection(SyncProfile profile, FieldMapping fieldMapping, int direction);
        void UpdateMappingFields(SyncProfile profile, FieldMapping fieldMapping, string jiraFieldName, string tfsFieldName,
            CancellationToken cancellationToken);
        void SetTfsListSeparator(SyncProfile profile, FieldMapping fieldMapping, bool useCustomSeparator);
        bool IsMarkedForForcedSynchronization(SyncProfile profile, string issueKey, string workItemId);
        void RemoveSynchronizationError(SyncProfile profile, string issueKey, string workItemId);
        void RemoveSynchronizationErrors(SyncProfile profile);
        void MarkForForcedSynchronization(SyncProfile profile, string issueKey, string workItemId);
        void MarkAllForForcedSynchronization(SyncProfile profile);
        /// <summary>
        /// workItemId is nullable, so this can be called with only an issue key. flags is a
        /// SaveSynchronizationFlags bit set, in which SaveSynchronization and SaveError can be
        /// combined.
        /// </summary>
        Task SaveSynchronizationOrError(SynchronizationContext context, string issueKey, int? workItemId,
            SynchronizationException exception, SaveSynchronizationFlags flags, CancellationToken cancellationToken);
        SynchronizerDbContext GetContext();
        IApplicationSettingsContext GetApplicationSettingsContext();
        /// <summary>
        /// This generic overload is constrained to reference types that implement
        /// ISynchronizerContext.
        /// </summary>
        T GetContext<T>() where T : class, ISynchronizerContext;
        void CreateUserMappingsConfigurationIfNeeded(SyncProfile profile);
        void UpdateJiraProjectType(SyncProfile profile);
        SynchronizationQueryFilter SetSynchronizationQueryFilter(Guid profileGuid, SynchronizationQueryFilter filter);
        /// <summary>
        /// Unlike IFilterQueryTestService's method, this variant also takes an IJiraService.
        /// </summary>
        Task<TestQueryResult> TestFilterQuery(SyncProfile syncProfile, string query, FilterQueryType type, ITfsConnector connector, IJiraService jiraService);
        void ClearSynchronizationQueryFilter(Guid profileGuid);
    }
}
