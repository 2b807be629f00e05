/*
 * Holds one initial-sync log entry, a type from InitialSyncLogService plus a message, and
 * [NotMapped] keeps it out of the Entity Framework model.
 */
using System.ComponentModel.DataAnnotations.Schema;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Domain
{
    [NotMapped]
    public class InitialSyncLog
    {
        public InitialSyncLogService.InitialSyncLogType Type { get; set; }
        public string Message { get; set; }

        public InitialSyncLog(InitialSyncLogService.InitialSyncLogType type, string message)
        {
            Message = message;
            Type = type;
        }
    }
}
