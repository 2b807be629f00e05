/*
 * Decides whether a TFS work item query can be limited to the work item types named in the
 * profile's field mappings, and builds that list of types. Filtering is allowed only when a direct
 * work-item-type mapping uses "-skip-" as its TFS default. If subtasks sync from TFS, a direct
 * subtask mapping with an empty or "-skip-" default is also required. The type list takes the TFS
 * values of the first type mapping and, when subtasks sync from TFS, adds those of the first
 * subtask mapping.
 */
using LanguageExt;
using Microsoft.VisualStudio.Services.Common;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Extensions;
using System.Collections.Generic;
using System.Linq;

namespace ZaldaLor.Synchronizer.Mapping.WorkItem {
    public static class TfsWorkItemTypeHelper {
        public static bool IsPossibleFilterByMappedWorkItemTypes(SyncProfile syncProfile) {
            if (syncProfile.FieldMappings.IsNullOrEmpty()) {
                return false;
            }
            // Subtask sync from TFS means TfsToJira or BiDirectional; only then is a suitable
            // subtask mapping required.
            if (IsSubtasksSynchronizationFromTfsEnabled(syncProfile) && !IsPossibleFilterWithSubtaskMapping(syncProfile)) {
                return false;
            }
            return IsPossibleFilterWithWorkItemTypesMapping(syncProfile);
        }
        
        public static List<string> GetMappedTypesForQuery(SyncProfile syncProfile) {
            List<string> mappedWorkItemTypes = new List<string>();
            IEnumerable<string> mappedWorkItemTypesForQuery = GetMappedWorkItemTypes(syncProfile);
            mappedWorkItemTypes.AddRange(mappedWorkItemTypesForQuery);
            if (IsSubtasksSynchronizationFromTfsEnabled(syncProfile)) {
                // Subtask types already in the list are skipped: type values Bug and Task with
                // subtask values Task and Issue give Bug, Task, Issue.
                GetMappedSubtaskTypes(syncProfile)
                        .Filter(s => !mappedWorkItemTypes.Contains(s))
                        .ForEach(mappedWorkItemTypes.Add);
            }
            return mappedWorkItemTypes;
        }

        private static bool IsSubtasksSynchronizationFromTfsEnabled(SyncProfile syncProfile) {
            return syncProfile.SubtaskSyncDirection.Equals(SubtaskSyncDirection.TfsToJira) ||
                   syncProfile.SubtaskSyncDirection.Equals(SubtaskSyncDirection.BiDirectional);
        }

        private static bool IsPossibleFilterWithWorkItemTypesMapping(SyncProfile syncProfile) {
            return syncProfile.FieldMappings.Any(mapping => mapping.IsWorkItemTypeMapping &&
                                                            mapping.MappingMode.Equals(MappingMode.Direct) &&
                                                            "-skip-".Equals(mapping.TfsDefaultValue));
        }

        private static bool IsPossibleFilterWithSubtaskMapping(SyncProfile syncProfile) {
            return syncProfile.FieldMappings.Any(mapping => mapping.IsWorkItemSubtaskMapping &&
                                                            mapping.MappingMode.Equals(MappingMode.Direct) &&
                                                            (mapping.TfsDefaultValue.IsNullOrEmpty() || "-skip-".Equals(mapping.TfsDefaultValue)));
        }

        private static IEnumerable<string> GetMappedWorkItemTypes(SyncProfile syncProfile) {
            // Only the first work item type mapping counts; with none, the result is an empty
            // sequence.
            Option<FieldMapping> foundMapping = syncProfile.FieldMappings.FirstOrDefault(mapping => mapping.IsWorkItemTypeMapping);
            return foundMapping.Some(mapping => mapping.ValueMappings.Select(valueMapping => valueMapping.TfsValue))
                    .None(() => new List<string>());
        }

        private static IEnumerable<string> GetMappedSubtaskTypes(SyncProfile syncProfile) {
            Option<FieldMapping> foundMapping = syncProfile.FieldMappings.FirstOrDefault(mapping => mapping.IsWorkItemSubtaskMapping);
            return foundMapping.Some(mapping => mapping.ValueMappings.Select(valueMapping => valueMapping.TfsValue))
                    .None(() => new List<string>());
        }
    }
}
