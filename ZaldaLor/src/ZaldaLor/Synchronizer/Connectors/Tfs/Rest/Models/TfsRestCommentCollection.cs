/*
 * Loads the comments of one work item into an in-memory list, which the base class reads through
 * Comments. Fetch picks one of two paths. For a server, it pages through
 * WorkItemTrackingHttpClient. For the cloud, it runs that client fetch and a direct REST fetch at
 * the same time. It then pairs each client comment with an API comment that has the same creation
 * time, and stores the API comment's data with the client comment's revision. Both paths append to
 * commentsList without clearing it, so each call to Fetch adds to what an earlier call stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Comments;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;
using HttpClient = System.Net.Http.HttpClient;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models
{
    public class TfsRestCommentCollection : TfsCommentCollection, Rest.Fetching.IFetchableCommentCollection
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsRestCommentCollection));

        /// <summary>
        /// Returns the live list, so the base class sees comments only after Fetch has added them.
        /// </summary>
        protected override IEnumerable<Connectors.Generic.Models.Comments.Comment> Comments => commentsList;

        private readonly List<TfsComment> commentsList = new List<TfsComment>();

        /// <summary>
        /// Together with MAX_NUMBER_OF_PAGES_TO_FETCH this caps each path at 5 pages of 200, so at
        /// most 1000 comments are read; any beyond that are not loaded.
        /// </summary>
        private const int MAX_COMMENTS_PER_PAGE = 200;
        private const int MAX_NUMBER_OF_PAGES_TO_FETCH = 5;

        private readonly int workItemId;
        private readonly bool isCloudTfs;
        private readonly string projectGuid;
        private readonly TfsCredentials tfsCredentials;
        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;

        public TfsRestCommentCollection(
            int workItemId,
            bool isCloudTfs, string projectGuid,
            TfsCredentials tfsCredentials,
            ITfsRestConnectionFactory tfsRestConnectionFactory)
        {
            this.workItemId = workItemId;
            this.isCloudTfs = isCloudTfs;
            this.projectGuid = projectGuid;
            // Both fetch paths need the credentials, so a null value is rejected here and not left
            // to fail later inside Fetch.
            this.tfsCredentials = tfsCredentials ?? throw new ArgumentNullException(nameof (tfsCredentials));
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException(nameof(tfsRestConnectionFactory));
        }

        public async Task Fetch(CancellationToken cancellationToken)
        {
            if (isCloudTfs)
            {
                await FetchFromAzureDevopsCloud(cancellationToken).ConfigureAwait(false);
                return;
            }
            await FetchFromAzureDevopsServer(cancellationToken).ConfigureAwait(false);
        }

        private async Task FetchFromAzureDevopsServer(CancellationToken cancellationToken)
        {
            List<TfsComment> tfsComments = await FetchCommentsUsingClient(cancellationToken).ConfigureAwait(false);
            commentsList.AddRange(tfsComments);
        }

        private async Task FetchFromAzureDevopsCloud(CancellationToken cancellationToken)
        {
            // Both tasks start before either is awaited, so the two requests run concurrently. If
            // either fails, WhenAll rethrows and nothing is added to commentsList.
            var commentsFromApiTask = FetchCommentsUsingRestApi(cancellationToken);
            var commentsFromClientTask = FetchCommentsUsingClient(cancellationToken);

            await Task.WhenAll(commentsFromApiTask, commentsFromClientTask).ConfigureAwait(false);

            // Result does not block here because WhenAll has already completed both tasks.
            var commentsFromApi = commentsFromApiTask.Result;
            var commentsFromClient = commentsFromClientTask.Result;

            // API comments that share a creation time are kept in order and matched one by one.
            var commentsFromApiDictionary = commentsFromApi.GroupBy(comment => comment.CreatedAt)
                .ToDictionary(group => group.Key, group => new Queue<TfsComment>(group));

            // Example: client comments at times T1, T1, T2 and API comments at T1, T1. The two T1
            // comments are paired in queue order. T2 has no match, so it is logged and left out.
            // The stored order follows the client list.
            foreach (var comment in commentsFromClient)
            {
                TfsComment commentFromApi = null;
                if (commentsFromApiDictionary.TryGetValue(comment.CreatedAt, out var matchingComments) && matchingComments.Count > 0)
                {
                    commentFromApi = matchingComments.Dequeue();
                }
                if (commentFromApi == null)
                {
                    Log.Warn($"Failed to find matching API based comment for comment {comment.Revision}");
                    continue;
                }
                // The stored comment is built from the API comment, with the revision number taken
                // from the client comment.
                commentsList.Add(TfsComment.CopyWithUpdatedRevision(commentFromApi, comment.Revision));
            }
        }

        private async Task<List<TfsComment>> FetchCommentsUsingRestApi(CancellationToken cancellationToken)
        {
            // Basic authentication uses an empty user name and the password from the stored
            // credentials.
            var basicAuth = BasicAuth.Create(string.Empty, tfsCredentials.Password, string.Empty);
            // Only the first page uses this URL. Each later page uses the nextPage URL returned by
            // the server. Pages hold up to 200 comments in ascending order.
            string url = $"{tfsCredentials.Url}/{projectGuid}/_apis/wit/workItems/{workItemId}/comments?api-version=7.1-preview.4" +
                        $"&$top={MAX_COMMENTS_PER_PAGE}&$expand=renderedTextOnly&order=asc";

            var fetchedComments = new List<TfsComment>();
            var jsonServiceWrapper = new JsonServiceWrapper();
            for (var i = 0; i < MAX_NUMBER_OF_PAGES_TO_FETCH; i++)
            {
                var requestResult = await jsonServiceWrapper.GetJsonResponse(url, basicAuth, cancellationToken).ConfigureAwait(false);
                // Any status other than OK aborts the whole fetch with an exception; on the cloud
                // path, that exception surfaces through WhenAll.
                if (requestResult.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    Log.Error($"Fetching comments failed with status code {requestResult.StatusCode}");
                    throw new Exception("Failed to fetch comments from Azure Devops");
                }
                var response = await requestResult.ContentAsJson().ConfigureAwait(false);
                var commentsResponse = response.Value<Newtonsoft.Json.Linq.JArray>("comments");
                // A page without a "comments" array is only logged, and the loop still follows
                // nextPage.
                if (commentsResponse == null)
                {
                    Log.Warn("Fetched comments page with empty comments list");
                }
                else
                {
                    fetchedComments.AddRange(commentsResponse.Select(comment => new TfsComment(comment)));
                }
                // A missing nextPage ends paging early; otherwise the loop stops after the fifth
                // page.
                url = response.Value<string>("nextPage");
                if (url == null)
                {
                    break;
                }
            }
            return fetchedComments;
        }

        private async Task<List<TfsComment>> FetchCommentsUsingClient(CancellationToken cancellationToken)
        {
            var connection = tfsRestConnectionFactory.Create(tfsCredentials);
            WorkItemTrackingHttpClient workItemHttpClient =
                    connection.GetClient<WorkItemTrackingHttpClient>();

            var fetchedComments = new List<TfsComment>();

            for (var i = 0; i < MAX_NUMBER_OF_PAGES_TO_FETCH; i++)
            {
                // The start index is 1-based: page 0 starts at 1, page 1 at 201, page 4 at 801.
                int fromComment = MAX_COMMENTS_PER_PAGE * i + 1;
                var commentsBatch = await workItemHttpClient.GetCommentsAsync(workItemId, fromComment, MAX_COMMENTS_PER_PAGE, cancellationToken: cancellationToken).ConfigureAwait(false);
                fetchedComments.AddRange(commentsBatch.Comments.Select(comment => new TfsComment(comment)));
                // Paging stops once the collected count reaches the server's TotalCount. A work
                // item with no comments stops after the first request.
                if (fetchedComments.Count >= commentsBatch.TotalCount)
                {
                    break;
                }
            }
            return fetchedComments;
        }
    }
}
