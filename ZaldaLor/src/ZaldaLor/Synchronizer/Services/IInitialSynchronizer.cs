using System.Threading;
using System.Threading.Tasks;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Services
{
    /// <summary>
    /// Runs the first full synchronization of a profile.
    /// </summary>
    public interface IInitialSynchronizer
    {
        Task SynchronizeAsync(SynchronizationContext context, CancellationToken cancellationToken);
    }
}
