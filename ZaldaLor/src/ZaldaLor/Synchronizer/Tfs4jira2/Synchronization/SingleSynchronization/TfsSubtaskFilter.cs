/*
 * Decides whether a TFS work item may take part in synchronization when it is a subtask whose
 * parent's issue type is mapped to skip. ShouldKeep runs the cheap checks first: the subtask
 * direction flag, then the subtask type mapping. Only after those does it look up the parent
 * through the subtask service and cast the parent's type with TfsIssueTypeCaster. The item is
 * dropped only when that cast yields null or a value containing the skip marker. Each drop is
 * written to the log and to the initial sync log as Skipped.
 */
using log4net;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Mapping;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster;
using ZaldaLor.Synchronizer.Tfs4jira2.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization
{
    public class TfsSubtaskFilter
    {
        /// <summary>
        /// This is the bit of SyncProfile.SubtaskSyncDirection that enables subtasks from TFS to
        /// Jira. For example, values 1 and 3 enable it, while 0 and 2 leave it disabled, so every
        /// item is kept.
        /// </summary>
        private const int TfsToJiraDirectionFlag = 1;

        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsSubtaskFilter));

        private readonly IInitialSyncLogService initialSyncLogService;
        private readonly ISubtaskSynchronizationService subTasksSynchronizer;
        private readonly TfsIssueTypeCaster tfsIssueTypeCaster;

        public TfsSubtaskFilter(IInitialSyncLogService initialSyncLogService, ISubtaskSynchronizationService subTasksSynchronizer, TfsIssueTypeCaster tfsIssueTypeCaster)
        {
            this.initialSyncLogService = initialSyncLogService;
            this.subTasksSynchronizer = subTasksSynchronizer;
            this.tfsIssueTypeCaster = tfsIssueTypeCaster;
        }

        /// <summary>
        /// Pulls its collaborators from the service instead of taking them directly. The argument
        /// must be a SynchronizationService, or the cast throws InvalidCastException. Field
        /// metadata comes from the Jira service's cache for the given profile.
        /// </summary>
        public TfsSubtaskFilter(ISynchronizationService iSynchronizationService, SyncProfile syncProfile, FieldMapperToJira fieldMapperToJira)
        {
            var synchronizationService = (SynchronizationService)iSynchronizationService;
            initialSyncLogService = synchronizationService.InitialSyncLogService;
            subTasksSynchronizer = synchronizationService.SubtasksSynchronizer;

            var jiraFieldsMetadata = synchronizationService.JiraService.GetCachedFieldsMetadata(syncProfile);
            tfsIssueTypeCaster = new TfsIssueTypeCaster(jiraFieldsMetadata, fieldMapperToJira);
        }

        public bool ShouldKeep(IItem workItem, SynchronizationContext context, CancellationToken cancellationToken)
        {
            if (AreSubtasksDisabledFromTfsToJira(context.SyncProfile))
            {
                return true;
            }

            if (IsNotSubTask(workItem, context.SyncProfile.FieldMappings))
            {
                return true;
            }

            Log.Debug($"Looking for parent of work item #{workItem.Id}.");
            var parentWorkItem = subTasksSynchronizer.GetParentWorkItemWithoutSingleLevelCheck(workItem, context, cancellationToken).SynchronouslyGetResult();

            // With no parent found there is no type to check, so the item is kept.
            if (parentWorkItem == null)
            {
                return true;
            }

            Log.Debug($"Checking type mapping in parent #{parentWorkItem.Id} for work item #{workItem.Id}.");

            // A null cast result is treated as skip by IsIssueTypeNotSetAsSkip, so the item is
            // then dropped.
            var parentIssueType = tfsIssueTypeCaster.FromTFSWithAllowedSpecialValues(parentWorkItem, false, context);
            if (IsIssueTypeNotSetAsSkip(parentIssueType))
            {
                return true;
            }

            CreateInitialSyncLogAndDisplayAsInfo(context.SyncProfile, $"Work item #{workItem.Id} cannot be synchronized because parent work item #{parentWorkItem.Id} is mapped as -skip-.");
            return false;
        }
        
        private bool IsNotSubTask(IItem workItem, IEnumerable<FieldMapping> fieldMappings)
        {
            // Returns true only when a subtask mapping exists and none of its value mappings
            // matches the work item's type name. When there is no subtask mapping at all, the item
            // is treated as a possible subtask and goes on to the parent lookup.
            FieldMapping mapping = fieldMappings.FirstOrDefault(mapping => mapping.IsWorkItemSubtaskMapping);
            return mapping != null && mapping.ValueMappings.None(valueMapping => valueMapping.TfsValue == workItem.TypeName);
        }

        private bool AreSubtasksDisabledFromTfsToJira(SyncProfile syncProfile)
        {
            return (syncProfile.SubtaskSyncDirection & TfsToJiraDirectionFlag) == 0;
        }
        
        private bool IsIssueTypeNotSetAsSkip(JToken parentIssueType)
        {
            return parentIssueType != null && !parentIssueType.ToString().Contains("-skip-");
        }

        private void CreateInitialSyncLogAndDisplayAsInfo(SyncProfile syncProfile, string logMessage)
        {
            Log.Info(logMessage);
            initialSyncLogService.AddLog(syncProfile, InitialSyncLogService.InitialSyncLogType.Skipped, logMessage);
        }
    }
}
