/*
 * The read-and-create side for items. Fetching a single item and creating one are asynchronous,
 * while GetWorkItemsToSync and GetWorkItemsForIds return plain sequences. Ids for the initial sync
 * are gathered per type group, where each group is a list of type names.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Models;

namespace ZaldaLor.Synchronizer.Connectors.Generic.Sources
{
    public interface IItemsSource
    {
        Task<IItem> GetItem(int itemId, CancellationToken cancellationToken);

        IEnumerable<IItem> GetWorkItemsToSync(CancellationToken cancellationToken);

        Task<IEnumerable<int>> GetAllWorkItemIdsForInitialSyncTimespanAsync(IList<IList<string>> typeGroups, CancellationToken cancellationToken);

        IEnumerable<IItem> GetWorkItemsForIds(IList<int> ids, CancellationToken cancellationToken);

        Task<IItem> CreateItem(string typeName, IProject project, CancellationToken cancellationToken);

        /// <summary>
        /// Takes a profile and raw WIQL text and reports the outcome as a TestQueryResult.
        /// </summary>
        Task<TestQueryResult> TestWiqlAsync(Domain.Entity.SyncProfile profile, string wiqlQuery);
    }
}
