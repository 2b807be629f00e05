/*
 * Immutable pair of a migration command type and the migration id it targets.
 * OnDemandCommandSource leaves the id null in its NOTHING replies.
 */
namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration.Commands
{
    public class MigrationCommand
    {
        public readonly MigrationCommandType CommandType;
        public readonly string MigrationId;
        
        public MigrationCommand(MigrationCommandType commandType, string migrationId)
        {
            CommandType = commandType;
            MigrationId = migrationId;
        }
    }
}
