/*
 * Rewrites a TFS value for the Jira side. It finds the embedded TFS image captures, resolves each
 * one to its Jira attachment, and lets a handler chosen for the Tfs platform replace that
 * capture's URL. Each handler receives the text as changed by the handlers before it, and the
 * final text is returned.
 */
using System;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages.Handlers;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using LanguageExt;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages.Facades
{
    public class TfsToJiraEmbeddedImageSyncFacade : IEmbeddedImageSyncFacade
    {
        private readonly IEmbeddedUrlDiscoverer embeddedUrlDiscoverer;
        private readonly IEmbeddedImageHandlerProvider embeddedImageHandlerProvider;
        private readonly IAttachmentRetriever attachmentRetriever;

        public TfsToJiraEmbeddedImageSyncFacade(IEmbeddedUrlDiscoverer embeddedUrlDiscoverer,
            IEmbeddedImageHandlerProvider embeddedImageHandlerProvider,
            IAttachmentRetriever attachmentRetriever)
        {
            this.embeddedUrlDiscoverer = embeddedUrlDiscoverer ?? throw new ArgumentNullException(nameof(embeddedUrlDiscoverer));
            this.embeddedImageHandlerProvider = embeddedImageHandlerProvider ?? throw new ArgumentNullException(nameof(embeddedImageHandlerProvider));
            this.attachmentRetriever = attachmentRetriever ?? throw new ArgumentNullException(nameof(attachmentRetriever));
        }

        public async Task<string> SyncAsync(IItem workItem, IJiraIssue jiraIssue, SynchronizationContext context,
            string previousMarkdownValue, Option<string> originValue)
        {
            var newVal = previousMarkdownValue;
            // The captures are found in the original text before any replacement, so a URL that a
            // handler adds is never picked up again in this loop.
            var tfsCaptures = embeddedUrlDiscoverer.DiscoverInTfs(previousMarkdownValue);

            foreach (var tfsCapture in tfsCaptures)
            {
                // The whole capture is passed to the retriever, but only its Url is used for the
                // replacement below.
                var result = attachmentRetriever.RetrieveJiraAttFromTfsEmbeddedUrl(jiraIssue, tfsCapture);
                // Each handler returns the updated text, which becomes the input for the next
                // capture. With no captures the value comes back unchanged.
                newVal = await embeddedImageHandlerProvider.GetEmbeddedImageHandler(result.Attachment, Platform.Tfs)
                    .HandleAsync(workItem, jiraIssue, tfsCapture.Url, result.OriginalAttachmentName, context, newVal)
                    .ConfigureAwait(false);
            }

            return newVal;
        }
    }
}
