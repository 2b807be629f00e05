/*
 * Handles a TFS embedded image that is not yet on Jira. It saves the TFS attachment to a local
 * file and posts that file to the work item if no attachment there has the same name. It then
 * posts the file to the Jira issue and appends a pair of the Jira and TFS attachment Ids to the
 * stored pairing for the issue. Finally it replaces the TFS URL in the text with the uploaded Jira
 * file name. These steps run in this order because the pairing needs both Ids and the replacement
 * needs the Jira upload result.
 */
using System.Linq;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Services.ElementPairing;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Attachments;
using System;
using System.Threading;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments.Jira;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments.Tfs;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages.Handlers
{
    public class TfsNewEmbeddedImageHandler : IEmbeddedImageHandler
    {
        private readonly IAttachmentDownloader attachmentDownloader;
        private readonly ITfsAttachmentUploader tfsAttachmentUploader;
        private readonly IJiraAttachmentUploader jiraAttachmentUploader;
        private readonly IPairingService<AttachmentPair, long, long> attachmentPairingService;

        public TfsNewEmbeddedImageHandler(IAttachmentDownloader attachmentDownloader,
            ITfsAttachmentUploader tfsAttachmentUploader, IJiraAttachmentUploader jiraAttachmentUploader,
            IPairingService<AttachmentPair, long, long> attachmentPairingService)
        {
            this.attachmentDownloader = attachmentDownloader ?? throw new ArgumentNullException(nameof(attachmentDownloader));
            this.tfsAttachmentUploader = tfsAttachmentUploader ?? throw new ArgumentNullException(nameof(tfsAttachmentUploader));
            this.jiraAttachmentUploader = jiraAttachmentUploader ?? throw new ArgumentNullException(nameof(jiraAttachmentUploader));
            this.attachmentPairingService = attachmentPairingService ?? throw new ArgumentNullException(nameof(attachmentPairingService));
        }
        
        public async Task<string> HandleAsync(IItem wi, IJiraIssue issue, string tfsUrl, string fileName, SynchronizationContext context, string currentValue)
        {
            // The profile is cast to SynchronizationProfile, so any other profile type makes this
            // throw InvalidCastException.
            string attachmentFilePath =
                attachmentDownloader.SaveTfsAttachmentContents(tfsUrl, fileName, (SynchronizationProfile) context.SyncProfile,
                    Platform.Tfs);

            var tfsAttachment = wi.AttachmentCollection.FirstOrDefault(x => x.Name == fileName);
            // The match is by name, so a work item that already has a file named fileName gets no
            // second upload.
            if (tfsAttachment == null)
                tfsAttachmentUploader.PostAttachmentToTfs(wi, attachmentFilePath, context, System.Threading.CancellationToken.None);

            // The Jira upload happens on every call, and its result provides both the Id for the
            // pairing and the name used in the replacement.
            jiraAttachmentUploader.PostAttachmentToJira(issue.Key, attachmentFilePath, context.SynchronizationProfile, out var attachmentResult);
            
            // This is a read-modify-write of the whole pairing list for the issue: the list is
            // loaded, one pair is added, and the full list is saved.
            var pairing = (await attachmentPairingService.GetPairing(issue.Key, context.SynchronizationProfile, System.Threading.CancellationToken.None)
                .ConfigureAwait(false)).ToList();
            // First throws unless wi.AttachmentCollection now holds an attachment named fileName,
            // whether it was there before or was added by the upload above.
            pairing.Add(new AttachmentPair(attachmentResult.Id, wi.AttachmentCollection.First(x => x.Name == fileName).Id));
            await attachmentPairingService.SavePairing(issue.Key, pairing, context.SynchronizationProfile, System.Threading.CancellationToken.None).ConfigureAwait(false);

            // String.Replace changes every occurrence of the TFS URL, not only the first one.
            return currentValue.Replace(tfsUrl, attachmentResult.FileName);
        }
    }
}
