/*
 * Creates attachment synchronization steps that share one injected attachment service. Each step
 * gets the file size limit that the caller passes in.
 */
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments;
using System;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization
{
    public class SynchronizationFactory : ISynchronizationFactory
    {
        public SynchronizationFactory(IAttachmentSynchronizationService attachmentSynchronizationService) 
        {
            // A null service fails at construction, not later when a step is created.
            this.attachmentSynchronizationService = attachmentSynchronizationService ?? throw new ArgumentNullException(nameof(attachmentSynchronizationService));
        }

        /// <summary>
        /// A new step is returned on every call; only the service is shared between steps.
        /// </summary>
        public ISynchronization CreateAttachmentSynchronization(long fileSizeLimit)
        {
            return new AttachmentsSynchronization(attachmentSynchronizationService, fileSizeLimit);
        }

        private readonly IAttachmentSynchronizationService attachmentSynchronizationService;
    }
}
