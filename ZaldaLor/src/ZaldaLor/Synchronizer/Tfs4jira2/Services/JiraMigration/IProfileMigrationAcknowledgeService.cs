/*
 * Declares how to report, for each profile of a migration, whether that profile migrated
 * successfully or failed. Both methods are asynchronous and take authentication and a cancellation
 * token.
 */
using System.Threading;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Common.Http;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration
{
	public interface IProfileMigrationAcknowledgeService
	{
		Task AcknowledgeProfileMigration(string migrationId, string profileId, IAuthentication auth,
			CancellationToken cancelToken);

		Task AcknowledgeAsFailProfileMigration(string migrationId, string profileId, 
			IAuthentication auth, 
			CancellationToken cancelToken);
	}
}
