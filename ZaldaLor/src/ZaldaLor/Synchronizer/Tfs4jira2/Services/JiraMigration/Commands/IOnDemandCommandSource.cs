/*
 * Declares how to fetch a MigrationCommand for the synchronizer asynchronously, with
 * authentication and a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Common.Http;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration.Commands
{
	public interface IOnDemandCommandSource
	{
		Task<MigrationCommand> GetCommandForSynchronizer(IAuthentication auth, 
			CancellationToken cancellationToken);
	}
}
