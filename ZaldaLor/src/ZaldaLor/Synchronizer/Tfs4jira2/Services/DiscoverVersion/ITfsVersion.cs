/*
 * Declares discovery of the TFS software version for the server configured in a profile.
 */
using System.Net.Http;
using log4net;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.DiscoverVersion
{
    public interface ITfsVersion
    {
        SoftwareVersion Version(SyncProfile profile);
    }
}
