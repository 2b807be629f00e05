/*
 * Declares the TFS-to-Jira initial synchronization as one asynchronous, cancellable operation over
 * a synchronization context.
 */
using System.Threading;
using System.Threading.Tasks;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Services.Initial
{
  public interface IInitialSynchronizationTfsToJiraService
  {
    Task TfsToJiraInitialSync(SynchronizationContext context, CancellationToken cancellationToken);
  }
}
