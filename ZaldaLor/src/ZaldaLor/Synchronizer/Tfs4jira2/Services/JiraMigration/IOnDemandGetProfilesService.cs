/*
 * Declares how to fetch a migration's profiles and create them. The call is synchronous but takes
 * a cancellation token.
 */
using System.Threading;
using ZaldaLor.Synchronizer.Common.Http;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration
{
	public interface IOnDemandGetProfilesService
	{
		void FetchAndCreateProfiles(string migrationId, IAuthentication auth, 
			CancellationToken cancellationToken);
	}
}
