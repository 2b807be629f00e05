/*
 * Writes items back to the work item server as JSON patch documents sent through
 * WorkItemTrackingHttpClient. SaveAsync builds a patch from the item and either creates or updates
 * the work item. Comments and attachments are sent as separate update requests. After those
 * writes, the item is fetched again so its local state matches the server. Each request opens a
 * new connection from the profile's credentials, and deletion is passed to TfsRestItemRemover.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.WebApi;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Attachments;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Comments;
using ZaldaLor.Synchronizer.Connectors.Generic.Sinks;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sinks;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Mapping;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sinks
{
    public class TfsRestItemsSink : IItemsSink
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsRestItemsSink));

        private readonly SynchronizationProfile synchronizationProfile;
        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;
        private readonly TfsRestItemRemover tfsRestItemRemover;
        private readonly IRelationHelper relationHelper;

        public TfsRestItemsSink(SynchronizationProfile synchronizationProfile, ITfsRestConnectionFactory tfsRestConnectionFactory)
        {
            this.synchronizationProfile = synchronizationProfile ?? throw new ArgumentNullException(nameof(synchronizationProfile));
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException(nameof(tfsRestConnectionFactory));
            // The remover and relation helper are built once and shared by every call. Patch
            // builders are created fresh for each operation, so their patches never accumulate.
            this.tfsRestItemRemover = new TfsRestItemRemover(synchronizationProfile, tfsRestConnectionFactory);
            this.relationHelper = new RelationHelper(synchronizationProfile, tfsRestConnectionFactory);
        }

        public async Task SaveAsync(IItem item, CancellationToken cancellationToken, string saveMode = null)
        {
            var workItemPatchBuilder = new WorkItemPatchBuilder(synchronizationProfile, relationHelper);
            var patch = await workItemPatchBuilder.CreatePatch(item, cancellationToken).ConfigureAwait(false);

            // An empty patch sends no request and skips the refetch.
            if (patch.Count > 0)
            {
                // Id 0 marks an item that has not been created yet; CreateWorkItem then requires
                // the item to be a TfsRestEmptyItem.
                if (item.Id == 0)
                {
                    await CreateWorkItem(item, cancellationToken, patch).ConfigureAwait(false);
                }
                else
                {
                    await UpdateWorkItem(item, cancellationToken, patch).ConfigureAwait(false);
                    // Only the update branch refetches here; a newly created item keeps the Id and
                    // Revision that CreateWorkItem assigned.
                    await item.Fetch(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public async Task<IEnumerable<CreateCommentResult>> CreateCommentsAsync(IItem item, SynchronizationContext context, CancellationToken cancellationToken)
        {
            var createCommentResults = new List<CreateCommentResult>();
            // Each comment is sent as its own update request. The recorded revision is
            // item.Revision, which UpdateWorkItem has just set from that request's reply.
            foreach (var commentToCreate in item.CommentCollection.CommentsToCreate)
            {
                try
                {
                    var workItemPatchBuilder = new WorkItemPatchBuilder(synchronizationProfile, relationHelper);
                    var patch = workItemPatchBuilder.CreateCommentPatch(commentToCreate);

                    await UpdateWorkItem(item, cancellationToken, patch).ConfigureAwait(false);

                    createCommentResults.Add(new CreateCommentResult(commentToCreate, item.Revision));
                }
                catch (Exception ex)
                {
                    // A failed comment is logged and gets no result; the loop continues with the
                    // next comment.
                    Log.Warn("Failed to add TFS comment", ex);
                }
            }
            // The pending list is cleared even when some comments failed, so those comments are
            // not sent again from this collection.
            item.CommentCollection.ClearCommentsToCreate();
            await item.Fetch(cancellationToken).ConfigureAwait(false);

            return createCommentResults.AsEnumerable();
        }

        public async Task CreateAttachmentsAsync(IItem item, CancellationToken cancellationToken)
        {
            // The query is lazy, so Any and the foreach below each evaluate it.
            var attachmentsToSave = item.AttachmentCollection.Where(attachment => attachment.ShouldBeCreated);
            if (!attachmentsToSave.Any())
            {
                return;
            }

            var workItemPatchBuilder = new WorkItemPatchBuilder(synchronizationProfile, relationHelper);
            foreach (var attachment in attachmentsToSave)
            {
                workItemPatchBuilder.AddAttachmentToPatch(attachment);
            }

            // All attachments go in one patch and one request. A failure is logged and swallowed,
            // and the item is still refetched.
            try
            {
                await UpdateWorkItem(item, cancellationToken, workItemPatchBuilder.Patch).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                var customMessage = $"Failed to save TFS Attachments to item #{item.Id}";
                Log.Warn(customMessage, ex);
            }

            await item.Fetch(cancellationToken).ConfigureAwait(false);
        }

        public Task DeleteAsync(int itemId, string workItemTypeReferenceName, CancellationToken cancellationToken)
        {
            return tfsRestItemRemover.DeleteAsync(itemId, workItemTypeReferenceName, cancellationToken);
        }

        private async Task CreateWorkItem(IItem item, CancellationToken cancellationToken, JsonPatchDocument patch)
        {
            try
            {
                var connection = tfsRestConnectionFactory.Create(synchronizationProfile.TfsCredentials);
                var client = connection.GetClient<WorkItemTrackingHttpClient>();

                // Creates the work item in the item's project, with the item's type name as the
                // work item type.
                var workItem = await client.CreateWorkItemAsync(patch, item.Project.Id, item.TypeName, cancellationToken: cancellationToken).ConfigureAwait(false);
                // The server reply must carry an Id. Otherwise the exception thrown below is
                // wrapped by the catch into a SynchronizationException.
                if (workItem.Id.HasValue)
                {
                    ((TfsRestEmptyItem)item).Id = workItem.Id.Value;
                }
                else
                {
                    throw new InvalidFieldValueException("Newly created workItem Id has not value");
                }

                // A reply without a revision leaves Revision unchanged.
                if (workItem.Rev.HasValue)
                {
                    ((TfsRestEmptyItem)item).Revision = workItem.Rev.Value;
                }
            }
            catch (Exception ex)
            {
                // Every failure, including a failed cast for an item that is not a
                // TfsRestEmptyItem, is wrapped with the item's runtime type name.
                throw new SynchronizationException("Error creating work item of " + item.GetType().Name + " type", ex);
            }
        }

        /// <summary>
        /// Failures are logged and rethrown, so callers do not carry on with the old revision. Only
        /// a TfsRestItem can be passed; the cast for the revision fails otherwise and is logged
        /// and rethrown too.
        /// </summary>
        private async Task UpdateWorkItem(IItem item, CancellationToken cancellationToken, JsonPatchDocument patch)
        {
            try
            {
                var connection = tfsRestConnectionFactory.Create(synchronizationProfile.TfsCredentials);

                var client = connection.GetClient<WorkItemTrackingHttpClient>();
                // The update targets the existing work item identified by item.Id.
                var workItem = await client.UpdateWorkItemAsync(patch, item.Id, cancellationToken: cancellationToken).ConfigureAwait(false);
                // A reply without a revision leaves the item's Revision unchanged.
                if (workItem.Rev.HasValue)
                {
                    ((TfsRestItem)item).Revision = workItem.Rev.Value;
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error updating work item #{item.Id}", ex);
                throw;
            }
        }
    }
}
