/*
 * Base for workers that call DoWorkAsync repeatedly on a thread-pool task until the token is
 * cancelled.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaLor.Synchronizer.Common.Workers
{
    public abstract class LongRunningWorker : IWorker
    {
        public Task Run(CancellationToken cancellationToken)
        {
            // If the token is already cancelled when Run is called, the returned task is cancelled
            // without doing any work.
            return Task.Run(RunAsync, cancellationToken);

            async Task RunAsync()
            {
                await RepeatAsync(cancellationToken);
            }
        }

        private async Task RepeatAsync(CancellationToken cancellationToken)
        {
            // Cancellation is checked only between iterations; an exception from DoWorkAsync ends
            // the loop and faults the returned task.
            while (!cancellationToken.IsCancellationRequested)
            {
                await DoWorkAsync(cancellationToken);
            }
        }

        protected abstract Task DoWorkAsync(CancellationToken cancellationToken);
    }
}
