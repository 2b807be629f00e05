/*
 * Declares how to validate a migration token. The second method also returns the token's payload
 * through an out parameter.
 */
using ZaldaLor.Synchronizer.Tfs4jira2.Models.Migration;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration
{
	public interface IMigrationTokenProvider
	{
		bool IsMigrationTokenValid(string token);
		bool GetMigrationPayloadIfValid(string token, out MigrationTokenPayload payload);
	}
}
