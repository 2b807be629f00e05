/*
 * Contract for a background job that is started with a token used to stop it.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaLor.Synchronizer.Common.Workers
{
    public interface IWorker
    {
        Task Run(CancellationToken cancellationToken);
    }
}
