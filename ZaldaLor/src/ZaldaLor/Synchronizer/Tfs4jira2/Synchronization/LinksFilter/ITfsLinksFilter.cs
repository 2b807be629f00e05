/*
 * Declares how to filter a work item's links within a synchronization context, returning the links
 * that pass, with cancellation support.
 */
using System.Collections.Generic;
using System.Threading;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.LinksFilter
{
	public interface ITfsLinksFilter
	{
		IEnumerable<ItemsLink> Filter(
			IItem workItem,
			IEnumerable<ItemsLink> links,
			SynchronizationContext context,
			CancellationToken cancellationToken);
	}
}
