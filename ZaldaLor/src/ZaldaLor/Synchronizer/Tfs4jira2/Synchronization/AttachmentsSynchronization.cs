/*
 * One synchronization step for a Jira issue and TFS work item pair that transfers attachments in
 * whichever directions the profile enables, leaving the transfer itself to the attachment service.
 * The Jira-bound pass is awaited before the TFS-bound pass starts. The pair is returned as a new
 * tuple over the same two objects.
 */
using log4net;
using System.Threading;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments;
using System;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization
{
    public class AttachmentsSynchronization : ISynchronization
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AttachmentsSynchronization));

        /// <summary>
        /// Passed to the service only for attachments going to TFS.
        /// </summary>
        private readonly long tfsFileSizeLimit;
        private readonly IAttachmentSynchronizationService attachmentSynchronizationService;
        
        public AttachmentsSynchronization(IAttachmentSynchronizationService attachmentSynchronizationService,
            long tfsFileSizeLimit)
        {
            // A null service fails here with ArgumentNullException rather than at the first
            // synchronization.
            this.attachmentSynchronizationService = attachmentSynchronizationService ?? throw new ArgumentNullException("attachmentSynchronizationService");
            this.tfsFileSizeLimit = tfsFileSizeLimit;
        }

        public async Task<Tuple<IJiraIssue, IItem>> Synchronize(Tuple<IJiraIssue, IItem> pairToSynchronize, SynchronizationDirection synchronizationDirection, SynchronizationContext context, CancellationToken cancellationToken)
        {
            var tfsWorkItem = pairToSynchronize.Item2;
            var jiraIssue = pairToSynchronize.Item1;
            
            Log.Debug($"Attachments synchronization between Jira issue {jiraIssue} and TFS work item #{tfsWorkItem.Id}");
            
            // Each direction is checked separately against the profile, so both passes, either
            // one, or neither may run for a pair.
            if (context.SynchronizationProfile.ShouldSynchronizeAttachmentsToJira())
            {
                await attachmentSynchronizationService.SynchronizeAttachmentsToJira(jiraIssue, tfsWorkItem, context,
                    cancellationToken);
            }

            if (context.SynchronizationProfile.ShouldSynchronizeAttachmentsToTfs())
            {
                await attachmentSynchronizationService.SynchronizeAttachmentsToTfs(jiraIssue, tfsWorkItem, context,
                    tfsFileSizeLimit, cancellationToken); 
            }
            
            return new Tuple<IJiraIssue, IItem>(jiraIssue, tfsWorkItem);
        }

    }
}
