/*
 * Declares how to handle a migration command for a migration id, using the given authentication
 * and a cancellable task.
 */
using System.Threading;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Common.Http;


namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration.Commands
{
	/// <summary>
	///     Process command for migration.
	/// </summary>
	public interface ICommandService
	{
		Task ProcessCommand(string migrationId, IAuthentication auth, CancellationToken cancellationToken);
	}
}
