/*
 * Returns a typed REST client for a VssConnection, and the constraint limits T to
 * VssHttpClientBase subclasses.
 */
using Microsoft.VisualStudio.Services.WebApi;

namespace ZaldaLor.Synchronizer.Connectors.Tfs
{
    public interface ITfsRestClientsProvider
    {
        T getClient<T>(VssConnection vssConnection) where T : VssHttpClientBase;
    }
}
