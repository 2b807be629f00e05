using System.Threading;
using System.Threading.Tasks;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Services
{
    /// <summary>
    /// Runs the synchronization of recent changes of a profile.
    /// </summary>
    public interface IPeriodicSynchronizer
    {
        Task SynchronizeAsync(SynchronizationContext context, CancellationToken cancellationToken);
    }
}
