/*
 * Builds an ITfsFieldsSource from the given TfsCredentials, which are its only input.
 */
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources;

namespace ZaldaLor.Synchronizer.Connectors.Tfs
{
    public interface ITfsFieldsSourceFactory
    {
        ITfsFieldsSource CreateFieldsSource(TfsCredentials tfsCredentials);
    }
}
