/*
 * Produces TfsRestFields asynchronously for one item type in one project. It works from a
 * name-to-value dictionary of fields and TFS credentials, and takes a cancellation token.
 */
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Fetching
{
    public interface ITfsRestTypeFieldsSource
    {
        Task<TfsRestFields> Get(
            IProject project,
            string typeName,
            IDictionary<string, object> fields,
            TfsCredentials tfsCredentials,
            CancellationToken cancellationToken);
    }
}
