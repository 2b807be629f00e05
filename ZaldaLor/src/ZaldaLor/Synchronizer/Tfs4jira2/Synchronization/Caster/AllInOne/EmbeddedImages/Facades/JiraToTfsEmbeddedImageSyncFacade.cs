/*
 * Rewrites a Jira markdown value for the TFS side. It finds the embedded Jira URLs, resolves each
 * one to its TFS attachment, and passes the attachment to a handler chosen for the Jira platform.
 * Each handler returns the text with its own URL replaced, and the next handler receives that
 * updated text.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages.Handlers;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using LanguageExt;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages.Facades
{
    public class JiraToTfsEmbeddedImageSyncFacade : IEmbeddedImageSyncFacade
    {
        private readonly IEmbeddedUrlDiscoverer embeddedUrlDiscoverer;
        private readonly IEmbeddedImageHandlerProvider embeddedImageHandlerProvider;
        private readonly IAttachmentRetriever attachmentRetriever;

        public JiraToTfsEmbeddedImageSyncFacade(IEmbeddedUrlDiscoverer embeddedUrlDiscoverer,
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
            // The discovered URLs are read from the original text and materialized once, so the
            // handlers' edits to newVal do not change which URLs get processed.
            var jiraUrls = embeddedUrlDiscoverer.DiscoverInJira(previousMarkdownValue).ToList();

            foreach (var jiraUrl in jiraUrls)
            {
                // The retrieval result supplies both the attachment that picks the handler and the
                // original attachment name that the handler uses.
                var result = attachmentRetriever.RetrieveTfsAttFromJiraEmbeddedUrl(jiraIssue, workItem, jiraUrl);
                // newVal is threaded through the loop, so with two URLs the second handler works
                // on the text already changed by the first. With no URLs the input comes back
                // unchanged.
                newVal = await embeddedImageHandlerProvider.GetEmbeddedImageHandler(result.Attachment, Platform.Jira)
                    .HandleAsync(workItem, jiraIssue, jiraUrl, result.OriginalAttachmentName, context, newVal)
                    .ConfigureAwait(false);
            }

            return newVal;
        }
    }
}
