/*
 * Turns a TFS comment into text for a Jira issue in two stages. First, the TFS comments rich-text
 * caster converts the raw comment to its intermediate raw value. Then the TFS embedded-image sync
 * facade processes that text together with the work item, the Jira issue and the synchronization
 * context. The converter returns the facade's result. A comment that is blank, or that casts to
 * nothing, short-circuits to an empty string before any image sync runs.
 */
using System;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Comments;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages.Facades;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.RichTextCaster;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Services.Comments;

public class TfsCommentToMarkupConverter : ITfsCommentToMarkupConverter
{
    private readonly RichTextCasterFactory richTextCaster;
    private readonly IEmbeddedImageSyncFacadeProvider embeddedImageSyncFacadeProvider;

    public TfsCommentToMarkupConverter(
        RichTextCasterFactory richTextCasterFactory,
        IEmbeddedImageSyncFacadeProvider embeddedImageSyncFacadeProvider)
    {
        richTextCaster = richTextCasterFactory ?? throw new ArgumentNullException(nameof(richTextCasterFactory));
        this.embeddedImageSyncFacadeProvider = embeddedImageSyncFacadeProvider ?? throw new ArgumentNullException(nameof(embeddedImageSyncFacadeProvider));
    }

    public async Task<string> Convert(Comment tfsComment, IItem workItem, IJiraIssue jiraIssue, SynchronizationContext context)
    {
        var tfsCommentContent = tfsComment.Text;
        // Whitespace-only comments are treated as empty, so the caster is never called for them.
        if (string.IsNullOrWhiteSpace(tfsCommentContent))
        {
            return string.Empty;
        }

        var tfsCommentContentWithoutHtml = richTextCaster.GetTfsCommentsRichTextCaster()
            .TfsValueToIntermediateValue(tfsCommentContent).RawValue;

        // Casting can strip a non-blank comment down to nothing. Returning early here avoids an
        // image sync call on empty text.
        if (string.IsNullOrEmpty(tfsCommentContentWithoutHtml))
        {
            return string.Empty;
        }

        // The facade is picked for Platform.Tfs because the text comes from TFS. Option None is
        // passed as the final argument, and the awaited result is what the caller receives.
        return await embeddedImageSyncFacadeProvider.GetEmbeddedImageSyncFacade(Platform.Tfs).SyncAsync(workItem, jiraIssue, context, tfsCommentContentWithoutHtml, LanguageExt.Option<string>.None).ConfigureAwait(false);
    }
}
