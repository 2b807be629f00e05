/*
 * Declares one asynchronous synchronization run over a SynchronizationContext. The alias avoids a
 * clash with System.Threading.SynchronizationContext.
 */
using System.Threading;
using System.Threading.Tasks;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Services
{
    public interface ISynchronize
    {
        Task SynchronizeAsync(SynchronizationContext context, CancellationToken cancellationToken);
    }
}
