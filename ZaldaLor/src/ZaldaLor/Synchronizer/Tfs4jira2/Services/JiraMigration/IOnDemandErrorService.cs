/*
 * Declares how to pass an error message for a migration id, with authentication.
 */
using ZaldaLor.Synchronizer.Common.Http;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration
{
	public interface IOnDemandErrorService
	{
		void SendError(string migrationId, IAuthentication auth, string message);
    }
}
