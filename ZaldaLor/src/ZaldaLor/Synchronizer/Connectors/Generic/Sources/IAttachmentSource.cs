/*
 * Posts one file, given by path, to an item and exposes a long file-size limit. The alias picks
 * the synchronizer's SynchronizationContext over the System.Threading type of the same name, since
 * both are in scope.
 */
using System.Threading;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Connectors.Generic.Sources
{
    public interface IAttachmentSource
    {
        long AttachmentFileSizeLimit { get; }
        void PostAttachment(string filePath, IItem workItem, SynchronizationContext context, CancellationToken cancellationToken);
    }
}
