/*
 * Lists work item types asynchronously, taking a cancellation token, and each type carries a name
 * and a reference name.
 */
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaLor.Synchronizer.Connectors.Generic.Sources
{
    public interface IWorkItemTypesSource
    {
        Task<IEnumerable<IWorkItemType>> GetWorkItemTypes(CancellationToken cancellationToken);
    }
}
