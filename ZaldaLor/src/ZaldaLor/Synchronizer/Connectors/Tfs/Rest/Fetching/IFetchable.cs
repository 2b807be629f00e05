/*
 * Loads an object's data through a single awaited Fetch call that takes a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Fetching
{
    public interface IFetchable
    {
        Task Fetch(CancellationToken cancellationToken);
    }
}
