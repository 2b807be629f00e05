/*
 * Adds a file as an attachment to a TFS work item and saves the item straight away, and reports
 * the server's maximum attachment size. The save goes through the connector's items sink taken
 * from the synchronization context, not through the store held here, so the sink's validation
 * applies to it.
 */
using System;
using System.Threading;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Sources;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Models.Attachments;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Sources
{
    public class TfsSoapAttachmentSource : IAttachmentSource
    {
        private readonly WorkItemStore workItemStore;

        /// <summary>
        /// Read from the store's client service each time it is accessed; it is not cached in this
        /// class.
        /// </summary>
        public long AttachmentFileSizeLimit => workItemStore.ClientService.MaxAttachmentSize;

        public TfsSoapAttachmentSource(WorkItemStore workItemStore)
        {
            if (workItemStore == null)
            {
                throw new ArgumentNullException(nameof(workItemStore));
            }

            this.workItemStore = workItemStore;
        }

        public void PostAttachment(string filePath, IItem workItem
            , Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext context, CancellationToken cancellationToken)
        {
            // create attachment in soap way
            var attachment = new TfsSoapAttachment(filePath, workItem.Project.Id);
            //attach own attachment to workItem
            workItem.AttachmentCollection.Add(attachment);
            // save work item
            context.TfsConnector.GetItemsSink().SaveAsync(workItem, cancellationToken).SynchronouslyGetResult();
        }
    }
}
