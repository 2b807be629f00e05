/*
 * Opens a VssConnection from TFS credentials and, separately, reads a project name out of a sync
 * profile.
 */
using Microsoft.VisualStudio.Services.WebApi;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest
{
    public interface ITfsRestConnectionFactory
    {
        VssConnection Create(TfsCredentials tfsCredentials);

        string GetProjectName(SyncProfile profile);
    }
}
