/*
 * Worker that does nothing: Run completes immediately, and the private constructor leaves Instance
 * as the only object of this type.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaLor.Synchronizer.Common.Workers
{
    public class NullWorker : IWorker
    {
        private NullWorker()
        {
        }

        Task IWorker.Run(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public static IWorker Instance { get; } = new NullWorker();
    }
}
