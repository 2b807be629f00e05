/*
 * Declares a log for initial synchronization. Callers add typed messages or generic errors for an
 * issue key or a work item id, then read the logs back. GetLogsAndClearLogList takes a
 * SyncProfile, despite the parameter's name.
 */
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Services
{
    public interface IInitialSyncLogService
    {
        void AddLog(SyncProfile syncProfile, InitialSyncLogService.InitialSyncLogType type, string message);
        void AddGenericErrorForIssue(SyncProfile syncProfile, string issueKey);
        void AddGenericErrorForWorkItem(SyncProfile syncProfile, string workItemId);
        List<InitialSyncLog> GetLogsAndClearLogList(SyncProfile syncProfileGuid);
    }
}
