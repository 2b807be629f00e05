/*
 * Runs the initial synchronization by passing the context and cancellation token to the injected
 * service and awaiting it. The class adds nothing beyond rejecting a null service in its
 * constructor.
 */
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Services
{
    public class InitialSynchronizer : IInitialSynchronizer
    {
        private readonly IInitialSynchronizationService initialSynchronizationService;

        public InitialSynchronizer (IInitialSynchronizationService initialSynchronizationService)
        {
            if (initialSynchronizationService == null)
            {
                throw new ArgumentNullException(nameof(initialSynchronizationService));
            }

            this.initialSynchronizationService = initialSynchronizationService;
        }

        public async Task SynchronizeAsync(SynchronizationContext context, CancellationToken cancellationToken)
        {
            // ConfigureAwait(false) lets the continuation run without returning to the caller's
            // synchronization context.
            await initialSynchronizationService.InitialSynchronizeAsync(context, cancellationToken).ConfigureAwait(false);
        }
    }
}
