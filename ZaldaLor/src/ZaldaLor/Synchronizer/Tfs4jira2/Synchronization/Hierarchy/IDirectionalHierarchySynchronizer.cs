/*
 * Declares how to synchronize hierarchy between a work item and a Jira issue model within a
 * synchronization context, asynchronously and with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Hierarchy
{
	public interface IDirectionalHierarchySynchronizer
	{
		Task Synchronize(
			IItem workItem,
			IJiraIssue issueModel,
			SynchronizationContext context,
			CancellationToken cancellationToken);
	}
}
