/*
 * Lists the kinds of migration command. NOTHING is pinned to zero, so a default value means no
 * command.
 */
namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration.Commands
{
	public enum MigrationCommandType
	{
		NOTHING = 0,
		ECHO, // for testing purpose
		SEND_ALL_PROFILES,
		GET_MIGRATED_PROFILES
    }
}
