/*
 * Turns a TFS work item comment into Jira markup, posts it to the linked Jira issue, and records
 * which Jira comment id came from which TFS revision. SaveComment runs the converter and builds a
 * footer that links back to the work item. It then lets the length control shorten the body, and
 * hands body and footer to whichever comment service the provider picks for the profile. The
 * caller's pair collection is the only output. Every exception is logged and swallowed, so a
 * failed comment adds no pair.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Comments;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Services.Jira.Comments;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Services.Comments
{
    public class AzureToJiraCommentUploader
    {
        /// <summary>
        /// In this custom format the letters U, T and C are not specifiers and are copied as text,
        /// while zzz appends the value's offset such as +01:00.
        /// </summary>
        private const string DATE_TIME_FORMAT_IN_COMMENT_FOOTER = "yyyy-MM-dd HH:mm UTCzzz";
        private static readonly ILog Log = LogManager.GetLogger(typeof(AzureToJiraCommentUploader));
        private readonly IJiraCommentServiceProvider jiraCommentServiceProvider;
        private readonly ITfsCommentToMarkupConverter tfsCommentToMarkupConverter;
        private readonly IJiraRichTextLengthControl jiraCommentLengthControl;

        public AzureToJiraCommentUploader(IJiraCommentServiceProvider jiraCommentServiceProvider,
            ITfsCommentToMarkupConverter tfsCommentToMarkupConverter,
            IJiraRichTextLengthControl jiraCommentLengthControl)
        {
            this.jiraCommentServiceProvider =
                jiraCommentServiceProvider ?? throw new ArgumentNullException(nameof(jiraCommentServiceProvider));
            this.tfsCommentToMarkupConverter = tfsCommentToMarkupConverter ??
                                               throw new ArgumentNullException(nameof(tfsCommentToMarkupConverter));
            this.jiraCommentLengthControl = jiraCommentLengthControl ??
                                            throw new ArgumentNullException(nameof(jiraCommentLengthControl));
        }

        public async Task SaveComment(Comment tfsComment, IItem workItem, IJiraIssue jiraIssue,
            ICollection<CommentPair> pairs, SynchronizationContext context, CancellationToken cancellationToken)
        {
            try
            {
                string markup =
                    await tfsCommentToMarkupConverter.Convert(tfsComment, workItem, jiraIssue, context);

                // Null or empty markup means there is nothing to post, so the method returns
                // without adding a pair.
                if (string.IsNullOrEmpty(markup))
                {
                    return;
                }

                var issueKey = jiraIssue.Key;

                Log.Debug(
                    $"Adding comment to Jira issue {issueKey} from wi #{workItem.Id} revision {tfsComment.Revision}");

                var jiraCommentService = jiraCommentServiceProvider.GetJiraCommentService(context.SynchronizationProfile);
                var tfsUrl = $"{context.SyncProfile.TfsUrl}/web/wi.aspx?pcguid={context.SyncProfile.TfsCollection}&id={workItem.Id}"; 

                // The footer is kept apart from the body so the length control shortens only the
                // body; the comment services join the two when they build the request.
                var suffix = CreateSuffix(tfsComment, tfsUrl);
                markup = jiraCommentLengthControl.TruncateTextAndAddInfoIfNeeded(markup, tfsUrl, suffix);

                int jiraComment = await jiraCommentService.AddComment(issueKey, markup, suffix,
                    (SynchronizationProfile) context.SyncProfile, cancellationToken);
                // The id returned by the Jira service is paired with the TFS revision that
                // produced the comment.
                pairs.Add(new CommentPair(jiraComment, tfsComment.Revision));
            }
            catch (Exception ex)
            {
                Log.Error("Failed to save TFS comment to Jira", ex);
            }
        }

        private static string CreateSuffix(Comment tfsComment, string tfsUrl)
        {
            // Jira wiki markup: the surrounding underscores italicise the footer, [TFS|url]
            // renders a link titled TFS, and the two newlines leave a blank line after the body.
            return "\n\n_Added in [TFS|" + tfsUrl
                                         + "] by " + tfsComment.Author + " ("
                                         + tfsComment.CreatedAt.ToString(DATE_TIME_FORMAT_IN_COMMENT_FOOTER)
                                         + ")_";
        }
    }
}
