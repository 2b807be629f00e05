/*
 * Collects initial synchronization messages per profile GUID in a dictionary shared by all
 * callers, guarded by a lock on the dictionary itself. AddLog creates a profile's list with its
 * first entry. GetLogsAndClearLogList hands the whole list over and removes it, so each entry is
 * returned once and later entries start a new list.
 */
using System.Collections.Generic;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Services
{
    /// <summary>
    /// Keeps the initial synchronization log entries in memory, one list per profile, until the
    /// status page reads them.
    /// </summary>
    public class InitialSyncLogService : IInitialSyncLogService
    {
        public enum InitialSyncLogType
        {
            Synchronized,
            Skipped,
            Error
        }

        private readonly Dictionary<System.Guid, List<InitialSyncLog>> logs = new Dictionary<System.Guid, List<InitialSyncLog>>();

        public void AddLog(SyncProfile syncProfile, InitialSyncLogType type, string message)
        {
            lock (logs)
            {
                if (!logs.TryGetValue(syncProfile.Guid, out var profileLogs))
                {
                    profileLogs = new List<InitialSyncLog>();
                    logs[syncProfile.Guid] = profileLogs;
                }
                profileLogs.Add(new InitialSyncLog(type, message));
            }
        }

        public void AddGenericErrorForIssue(SyncProfile syncProfile, string issueKey)
        {
            AddLog(syncProfile, InitialSyncLogType.Error, $"Issue {issueKey} could not be synchronized, see the synchronization errors for details.");
        }

        public void AddGenericErrorForWorkItem(SyncProfile syncProfile, string workItemId)
        {
            AddLog(syncProfile, InitialSyncLogType.Error, $"Work item #{workItemId} could not be synchronized, see the synchronization errors for details.");
        }

        public List<InitialSyncLog> GetLogsAndClearLogList(SyncProfile syncProfileGuid)
        {
            lock (logs)
            {
                if (!logs.TryGetValue(syncProfileGuid.Guid, out var profileLogs))
                {
                    // A profile without entries gets a fresh empty list, and nothing is stored for
                    // it.
                    return new List<InitialSyncLog>();
                }
                // The removed list goes to the caller, so later AddLog calls never change it.
                logs.Remove(syncProfileGuid.Guid);
                return profileLogs;
            }
        }
    }
}
