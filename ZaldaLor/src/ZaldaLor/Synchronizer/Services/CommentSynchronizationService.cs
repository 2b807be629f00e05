/*
 * Synchronizes comments in both directions between a Jira issue and a TFS work item, using stored
 * comment pairs to skip comments already copied. The entry point checks the profile switch and
 * loads the pairs once. It uploads unpaired work item comments to Jira, then queues unpaired Jira
 * comments onto the work item's comment collection as CommentToCreate entries. Only when at least
 * one comment was counted are the queued comments created through the TFS sink. The existing pairs
 * are then saved together with new pairs built from each created comment's source id and created
 * id. Any failure other than SynchronizationException is logged and swallowed, and no pairing is
 * saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Common;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Comments;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Services.Comments;
using ZaldaLor.Synchronizer.Services.ElementPairing;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.RichTextCaster;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages.Facades;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira;
using LanguageExt;
using log4net;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Services
{
    public class CommentSynchronizationService : ICommentSynchronizationService
    {
        /// <summary>
        /// Footer timestamp pattern; "zzz" writes the offset, so 14:05 at offset +02:00 renders as
        /// "14:05 UTC+02:00".
        /// </summary>
        private const string DATE_TIME_FORMAT_IN_COMMENT_FOOTER = @"yyyy-MM-dd HH:mm UTCzzz";

        private static readonly ILog Log = LogManager.GetLogger(typeof(CommentSynchronizationService));

        private readonly IPairingService<CommentPair, long, long> commentPairingService;
        private readonly RichTextCasterFactory richTextCaster;
        private readonly IEmbeddedImageSyncFacadeProvider embeddedImageSyncFacadeProvider;
        private readonly AzureToJiraCommentUploader azureToJiraCommentUploader;
        private readonly IJiraCommentSource jiraCommentSource;

        /// <summary>
        /// Every dependency is required, and a null one throws ArgumentNullException; the
        /// richTextCaster field holds the factory itself, not a caster.
        /// </summary>
        public CommentSynchronizationService(
            RichTextCasterFactory richTextCasterFactory,
            IPairingService<CommentPair, long, long> commentPairingService,
            IEmbeddedImageSyncFacadeProvider embeddedImageSyncFacadeProvider,
            AzureToJiraCommentUploader azureToJiraCommentUploader,
            IJiraCommentSource jiraCommentSource)
        {
            this.richTextCaster = richTextCasterFactory ?? throw new ArgumentNullException(nameof(richTextCasterFactory));
            this.commentPairingService = commentPairingService ?? throw new ArgumentNullException(nameof(commentPairingService));
            this.embeddedImageSyncFacadeProvider = embeddedImageSyncFacadeProvider ?? throw new ArgumentNullException(nameof(embeddedImageSyncFacadeProvider));
            this.azureToJiraCommentUploader = azureToJiraCommentUploader ?? throw new ArgumentNullException(nameof(azureToJiraCommentUploader));
            this.jiraCommentSource = jiraCommentSource ?? throw new ArgumentNullException(nameof(jiraCommentSource));
        }

        /// <summary>
        /// Times the whole comment pass under the CommentsSync performance event; the synced count
        /// is used only inside the measured lambda and is not returned to the caller.
        /// </summary>
        public async Task SynchronizeComments(IJiraIssue jiraIssue, IItem workItem,
            SynchronizationContext context, CancellationToken cancellationToken)
        {
            await FunctionalityTimingWrapper.RunWithDurationMeasure(async () =>
            {
                return await SynchronizeAndCountComments(jiraIssue, workItem, context, cancellationToken);
            }, PerformanceEventsNames.CommentsSync);
        }

        private async Task<int> SynchronizeAndCountComments(IJiraIssue jiraIssue, IItem workItem,
            SynchronizationContext context, CancellationToken cancellationToken)
        {
            int syncedCommentsCount = 0;
            var issueKey = jiraIssue.Key;

            try
            {
                if (!context.SynchronizationProfile.CommentsSyncIsOn)
                {
                    return 0;
                }
                Log.Debug("Synchronization of comments started");
                // Materialized once so the same list feeds both direction passes and the final
                // union.
                var commentPairs = (await commentPairingService.GetPairing(issueKey, context.SynchronizationProfile, cancellationToken).ConfigureAwait(false)).ToList();
                Log.Debug($"There are {commentPairs.Count} comment pairs in Jira issue.");

                // Runs before the Jira-to-TFS pass, so the work item's comment collection is read
                // before Jira comments are queued onto it.
                syncedCommentsCount +=
                    await SyncFromTfsToJira(jiraIssue, workItem, context, commentPairs, cancellationToken).ConfigureAwait(false);

                syncedCommentsCount +=
                    await SyncFromJiraToTfs(jiraIssue, workItem, context, commentPairs, cancellationToken).ConfigureAwait(false);
                
                // With zero synced comments the TFS sink is never called and the stored pairing is
                // left untouched.
                if (syncedCommentsCount > 0)
                {
                    var commentPairsToSave = SaveWorkItemComments(workItem, context, cancellationToken);

                    // Union merges the old pairs with the new ones and drops repeats as
                    // CommentPair's equality defines them.
                    await commentPairingService.SavePairing(issueKey, commentPairs.Union(commentPairsToSave), context.SynchronizationProfile, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (SynchronizationException)
            {
                // SynchronizationException goes up to the caller unchanged; every other exception
                // is only logged below.
                throw;
            }
            catch (Exception e)
            {
                // Swallowed failures leave the pairing unsaved, and the returned count covers only
                // the direction passes that had completed.
                Log.Warn($"Failed to synchronize comments for issue {issueKey} and work item #{workItem.Id}");
                Log.Debug(e.Message, e);
            }

            Log.Debug($"Synchronization of comments finished. Synced {syncedCommentsCount} comments");
            return syncedCommentsCount;
        }

        /// <summary>
        /// Splits the Jira comments into paired (key true) and unpaired (key false) groups and
        /// queues each unpaired one onto the work item. A comment counts even when
        /// SaveJiraCommentToTfs skips it or swallows an error, so such a comment still triggers the
        /// save step.
        /// </summary>
        private async Task<int> SyncFromJiraToTfs(IJiraIssue jiraIssue, IItem workItem, SynchronizationContext context,
            IReadOnlyCollection<CommentPair> commentPairs, CancellationToken cancelToken)
        {
            // CommentSyncDirection is a flag set; a zero bitwise AND means the Jira-to-TFS bit is
            // absent.
            if ((context.SyncProfile.CommentSyncDirection & SyncDirection.JiraToTfs) == 0)
            {
                Log.Debug("Synchronization of comments from Jira is turned off");
                return 0;
            }

            // GroupBy yields at most two groups; IsJiraCommentPaired uses int.Parse, so a
            // non-numeric comment id throws here and ends the whole pass in the outer catch.
            var jiraComments = (await jiraCommentSource.GetJiraComments(jiraIssue, context).ConfigureAwait(false)).GroupBy(comment => IsJiraCommentPaired(comment, commentPairs)).ToList();

            DebugLogAlreadySyncedComments(jiraComments,
                comment => comment["id"].Value<string>(),
                Platform.Jira);

            int syncedCommentsCount = 0;

            foreach (var jiraComment in GetCommentsToSync(jiraComments))
            {
                Log.Debug($"Syncing Jira comment: {jiraComment["id"].Value<string>()} ({jiraComment["author"]["displayName"].Value<string>()})");

                await SaveJiraCommentToTfs(jiraComment, workItem, jiraIssue, context, cancelToken).ConfigureAwait(false);
                syncedCommentsCount++;
            }

            return syncedCommentsCount;
        }

        /// <summary>
        /// Sends unpaired, non-referential work item comments to Jira through the uploader, which
        /// also receives the pair collection and the context.
        /// </summary>
        private async Task<int> SyncFromTfsToJira(IJiraIssue jiraIssue, IItem workItem, SynchronizationContext context,
            ICollection<CommentPair> commentPairs, CancellationToken cancelToken)
        {
            if ((context.SyncProfile.CommentSyncDirection & SyncDirection.TfsToJira) == 0)
            {
                Log.Debug("Synchronization of comments from TFS is turned off");
                return 0;
            }
            
            var workItemComments = workItem.CommentCollection;
            Log.Debug($"TFS item #{workItem.Id} has {workItemComments.Length()} comment(s)");

            // Referential comments are never uploaded; the rest are split by whether a pair
            // already holds their revision.
            var azureComments = workItemComments.Filter(comment => !comment.IsReferentialComment)
                .GroupBy(comment => IsTfsCommentMapped(comment, commentPairs))
                .ToList();

            DebugLogAlreadySyncedComments(azureComments,
                comment => comment.Revision.ToString(),
                Platform.Tfs);

            int syncedCommentsCount = 0;

            foreach (var commentToAdd in GetCommentsToSync(azureComments))
            {
                Log.Debug($"Syncing TFS comment: {commentToAdd.Revision} ({commentToAdd.Author})");

                await azureToJiraCommentUploader.SaveComment(
                    commentToAdd,
                    workItem,
                    jiraIssue,
                    commentPairs,
                    context,
                    cancelToken).ConfigureAwait(false);

                syncedCommentsCount++;
            }

            return syncedCommentsCount;
        }

        /// <summary>
        /// Does nothing unless debug logging is on, so the already-synced group is only
        /// materialized when it will be printed.
        /// </summary>
        private void DebugLogAlreadySyncedComments<Tc>(IEnumerable<IGrouping<bool, Tc>> syncedAndNotSyncedComments,
            Func<Tc, string> getId, Platform system)
        {
            if (Log.IsDebugEnabled)
            {
                var alreadySyncedComments = GetAlreadySyncedComments(syncedAndNotSyncedComments).ToList();

                if (alreadySyncedComments.Length() > 0)
                {
                    Log.Debug($"{system} already synced comments: [{string.Join(",", alreadySyncedComments.Map(getId))}]");
                }
            }
        }

        /// <summary>
        /// Picks the key-false group. When every comment is paired or there are no comments, no
        /// such group exists, and FirstOrDefault's null becomes an empty sequence.
        /// </summary>
        private IEnumerable<Tc> GetCommentsToSync<Tc>(IEnumerable<IGrouping<bool, Tc>> syncedAndNotSyncedComments)
        {
            var commentsToSync = syncedAndNotSyncedComments.FirstOrDefault(comments => !comments.Key);

            return commentsToSync ?? Enumerable.Empty<Tc>();
        }

        /// <summary>
        /// Mirror of GetCommentsToSync for the key-true group, used only for debug logging.
        /// </summary>
        private IEnumerable<Tc> GetAlreadySyncedComments<Tc>(IEnumerable<IGrouping<bool, Tc>> syncedAndNotSyncedComments)
        {
            var commentsToSync = syncedAndNotSyncedComments.FirstOrDefault(comments => comments.Key);

            return commentsToSync ?? Enumerable.Empty<Tc>();
        }

        /// <summary>
        /// Blocks on the sink's async CreateCommentsAsync, which creates the queued comments at
        /// call time. Results without a SourceCommentIdentifier are dropped, and each remaining one
        /// is paired as (source id, created id). The Where/Select projection stays lazy until
        /// SavePairing enumerates the union.
        /// </summary>
        private IEnumerable<CommentPair> SaveWorkItemComments(IItem workItem, SynchronizationContext context,
            CancellationToken cancellationToken)
        {
            return context.TfsConnector.GetItemsSink()
                .CreateCommentsAsync(workItem, context, cancellationToken)
                .ConfigureAwait(false).GetAwaiter().GetResult()
                .Where(createCommentResult => createCommentResult.CommentToCreate.SourceCommentIdentifier.HasValue)
                .Select(createCommentsResult => new CommentPair((long)createCommentsResult.CommentToCreate.SourceCommentIdentifier.Value, (long)createCommentsResult.CreatedCommentIdentifier));
        }

        /// <summary>
        /// Converts one Jira comment into TFS rich text, syncs its embedded images and appends an
        /// italic footer linking back to Jira. It then queues the result on the work item. Any
        /// exception is logged as a warning and the comment is skipped, not rethrown.
        /// </summary>
        private async Task SaveJiraCommentToTfs(JToken comment, IItem workItem, IJiraIssue jiraIssue, SynchronizationContext context, CancellationToken cancellationToken)
        {
            try
            {
                // A blank or whitespace body is skipped without queuing anything.
                if (string.IsNullOrWhiteSpace(comment["body"].Value<string>())) return;

                var enrichedCommentBody = GetEnrichedCommentBody(comment, cancellationToken);

                enrichedCommentBody = await embeddedImageSyncFacadeProvider.GetEmbeddedImageSyncFacade(Platform.Jira)
                    .SyncAsync(workItem, jiraIssue, context, enrichedCommentBody, Option<string>.None)
                    .ConfigureAwait(false);

                // Example: id "10023" gives
                // {jiraUrl}/browse/{key}?focusedCommentId=10023&page=…#comment-10023.
                var commentId = int.Parse(comment["id"].Value<string>());
                var jiraUrl = context.SyncProfile.JiraUrl;
                var commentUrl =
                    $@"{jiraUrl}/browse/{jiraIssue.Key}?focusedCommentId={commentId}&page=com.atlassian.jira.plugin.system.issuetabpanels:comment-tabpanel#comment-{commentId}";

                // DateTimeOffset.Parse keeps the offset from the ISO text, so the footer shows the
                // time in that offset rather than converting to UTC.
                var commentDate = DateTimeOffset.Parse(comment["createdDateTimeIso"].Value<string>());

                Log.Debug($"Adding comment to TFS workitem #{workItem.Id} from Jira issue {jiraIssue.Key} comment #{commentId}");
                var userNameWithLink = PrepareJiraAccountLink(context.SynchronizationProfile.JiraIsCloud, jiraUrl, comment["author"]);

                // The URL and date are HTML-encoded here and the author link is encoded inside
                // PrepareJiraAccountLink; the body is inserted as the caster and image sync
                // produced it.
                var commentBodyWithFooter = $@"{enrichedCommentBody}<br><span style=""font-style: italic;"">Added in <a href=""{WebUtility.HtmlEncode(commentUrl)}"">Jira</a> by {userNameWithLink} ({WebUtility.HtmlEncode(commentDate.ToString(DATE_TIME_FORMAT_IN_COMMENT_FOOTER))})</span>";

                // The Jira comment id becomes SourceCommentIdentifier, which SaveWorkItemComments
                // later turns into a pair once TFS creates the comment.
                workItem.CommentCollection.Add(new CommentToCreate(
                    int.Parse(comment["id"].Value<string>()),
                    commentBodyWithFooter)
                );
            }
            catch (Exception e)
            {
                Log.Warn("Failed to add Jira comment to TFS workitem comments collection", e);
            }
        }

        /// <summary>
        /// Cloud instances link by accountId to /jira/people/{accountId}, and others link by login
        /// to ViewProfile.jspa. For example, login "j doe" becomes name=j%20doe, and a null login
        /// becomes an empty name. The display name is HTML-encoded in both branches.
        /// </summary>
        private string PrepareJiraAccountLink(bool synchronizationProfileJiraIsCloud, string jiraUrl, JToken author)
        {
            var displayName = author["displayName"].Value<string>();

            if (synchronizationProfileJiraIsCloud)
            {
                var accountId = author["accountId"].Value<string>();
                
                return $@"<a href=""{WebUtility.HtmlEncode($"{jiraUrl}/jira/people/{accountId}")}"">{WebUtility.HtmlEncode(displayName)}</a>";
            }

            var login = author["name"].Value<string>();
            var profileUrl = $"{jiraUrl}/secure/ViewProfile.jspa?name={Uri.EscapeDataString(login ?? string.Empty)}";
            return $@"<a href=""{WebUtility.HtmlEncode(profileUrl)}"">{WebUtility.HtmlEncode(displayName)}</a>";
        }

        private string GetEnrichedCommentBody(JToken comment, CancellationToken cancellationToken)
        {
            // The raw Jira body serves as both the single value and the rendered text of the
            // intermediate value handed to the caster.
            var commentValue =
                IntermediateFieldValue.IntermediateFieldValueWithRendered(
                    new List<string> { comment["body"].Value<string>() },
                    comment["body"].Value<string>());

            // Uses the comment-specific TFS rich text caster from the factory to turn the
            // intermediate value into TFS text.
            var commentBody = richTextCaster.GetTfsCommentsRichTextCaster().IntermediateValueToTfsValue(commentValue, cancellationToken).ToString();

            return commentBody;
        }

        private bool IsTfsCommentMapped(Comment tfsComment, IEnumerable<CommentPair> pairs)
        {
            // A work item comment counts as mapped when any pair's WorkItemFieldId equals its
            // Revision.
            return pairs.Any(pair => pair.WorkItemFieldId == tfsComment.Revision);
        }

        private bool IsJiraCommentPaired(JToken comment, IEnumerable<CommentPair> pairs)
        {
            // The Jira id is parsed with int.Parse and compared against each pair's IssueFieldId.
            var rev = int.Parse(comment["id"].Value<string>());

            return pairs.Any(pair => pair.IssueFieldId == rev);
        }
    }
}
