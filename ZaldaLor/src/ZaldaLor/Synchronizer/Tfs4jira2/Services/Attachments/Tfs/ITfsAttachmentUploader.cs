using System.Threading;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments.Tfs
{
    /// <summary>
    /// Uploads files to work items.
    /// </summary>
    public interface ITfsAttachmentUploader
    {
        /// <summary>
        /// Uploads an attachment to <see cref="workItem"/>.
        /// If {deleteTmpFileAfterUpload} is set then file is deleted from file system after upload.
        /// </summary>
        void PostAttachmentToTfs(IItem workItem, string filePath, SynchronizationContext context, CancellationToken cancellationToken, bool deleteTmpFileAfterUpload = true);
    }
}
