using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.VisualStudio.Services.Common;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Utils;
using SynchronizationProfile = ZaldaLor.Synchronizer.Domain.SynchronizationProfile;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments.Tfs
{
    /// <summary>
    /// Downloads attachments from the server.
    /// </summary>
    public interface IAttachmentDownloader
    {
        /// <summary>
        /// Reads attachment file from tfs server and saves it to a temporary file.
        /// Returns a path to this file to upload it to Jira later.
        /// </summary>
        string SaveTfsAttachmentContents(string url, string fileName, SynchronizationProfile syncProfile, Platform platform);
    }
}
