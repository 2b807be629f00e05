/*
 * Writes work item changes back to TFS through the SOAP client object model. It saves validated
 * work items, adds comments by setting History and saving once per comment, and destroys work
 * items by id. Every comment save goes through SaveAsync, so each comment is validated and saved
 * as its own revision, and the revision number after that save is reported with the comment.
 * SaveAsync and DeleteAsync finish all their work before they return an already completed Task.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Comments;
using ZaldaLor.Synchronizer.Connectors.Generic.Sinks;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Models.Attachments;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Sinks
{
    public class TfsSoapItemsSink : IItemsSink
    {
        private readonly WorkItemStore workItemStore;
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(TfsSoapItemsSink));
        private readonly WorkItemTypeCollection workItemTypeCollection;

        public TfsSoapItemsSink(WorkItemStore workItemStore)
        {
            this.workItemStore = workItemStore;
        }

        public Task SaveAsync(IItem item, CancellationToken cancellationToken, string saveMode = null)
        {
            var soapItem = (WorkItem) (item as TfsSoapItem);
            Log.Debug($"Saving #{item.Id}");

            // Nothing is validated or saved when no work item was obtained from the item.
            if (soapItem == null)
            {
                throw new InvalidOperationException("workItem can't be null!'");
            }

            var validationErrorList = soapItem.Validate();

            if (soapItem.IsValid())
            {
                Log.Debug($"Saving TFS work item #{item.Id}");
                if (saveMode != null)
                {
                    Log.Debug("Saving work item with save flags...");
                    // saveMode must name a SaveFlags member, and Enum.Parse also accepts
                    // comma-separated names to combine flags. An unknown name throws
                    // ArgumentException before anything is saved.
                    soapItem.Save((SaveFlags) Enum.Parse(typeof(SaveFlags), saveMode));
                }
                else
                {
                    Log.Debug("Saving work item without save flags...");
                    soapItem.Save();
                }
            }
            else
            {
                // Each failing entry becomes one tab-indented line. The whole list goes into a
                // single exception, so the caller sees every invalid field at once instead of only
                // the first one.
                var validationErrorsStringBuilder = new StringBuilder();
                foreach (var validationError in validationErrorList)
                {
                    validationErrorsStringBuilder
                        .AppendLine("\t" + ValidationErrorToString(validationError));
                }

                throw new SynchronizationException(
                    $"Cannot save TFS Work Item because some fields are not valid: \n{validationErrorsStringBuilder}");
            }

            Log.Debug($"Successfully saved work item #{item.Id}");

            return Task.CompletedTask;
        }

        public async Task<IEnumerable<CreateCommentResult>> CreateCommentsAsync(IItem item,
            Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext context, CancellationToken cancellationToken)
        {
            var createCommentsResultList = new List<CreateCommentResult>();

            // Each queued comment is written as its own revision: the item is fetched again,
            // History is set to the comment text, and the item is saved. The Revision read after
            // that save is then recorded with the comment.
            foreach (var commentToCreate in item.CommentCollection.CommentsToCreate)
            {
                try
                {
                    // Fetching again before each comment means the save is made against the state
                    // left by the previous iteration's save.
                    await item.Fetch(cancellationToken)
                        .ConfigureAwait(false);

                    item.History = commentToCreate.Text;

                    await SaveAsync(item, cancellationToken)
                        .ConfigureAwait(false);

                    createCommentsResultList.Add(new CreateCommentResult(commentToCreate, item.Revision));
                }
                catch (Exception ex)
                {
                    // A failed comment is logged and left out of the results, and the loop moves
                    // on to the next comment.
                    Log.Warn("Failed to save TFS comment", ex);
                }
            }

            // The queue is cleared whether or not each comment succeeded, so a failed comment is
            // not retried by a later call on the same collection.
            item.CommentCollection.ClearCommentsToCreate();

            return await Task.FromResult(createCommentsResultList.AsEnumerable());
        }

        public Task DeleteAsync(int itemId, string workItemType, CancellationToken cancellationToken)
        {
            Log.Debug($"Deleting TFS work item #{itemId}");

            // ToList forces the returned sequence to be enumerated, and the cache is then refreshed
            // and synced so later reads no longer see the item.
            var destroyErrors = workItemStore.DestroyWorkItems(new[] {itemId}).ToList();
            // Any destroy error stops the method before the cache is refreshed. The messages are
            // joined with "; ", and an error with no exception adds an empty entry.
            if (destroyErrors.Any())
            {
                throw new SynchronizationException(
                    $"Cannot delete TFS work item #{itemId}: {string.Join("; ", destroyErrors.Select(e => e.Exception?.Message))}");
            }
            workItemStore.RefreshCache();
            workItemStore.SyncToCache();

            Log.Info($"Deleted TFS work item #{itemId}");

            return Task.CompletedTask;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// A Field is shown with its display name, reference name, current value and status. Any
        /// other object falls back to its ToString.
        /// </summary>
        private static string ValidationErrorToString(object error)
        {
            if (error is Field field)
            {
                return $"{field.Name} ({field.ReferenceName}): Value: {field.Value}, Status: {field.Status}";
            }

            return error.ToString();
        }

        public async Task CreateAttachmentsAsync(IItem item
            , CancellationToken cancellationToken)
        {
            // A failed fetch is logged and not rethrown, so this method does not fail its caller.
            try
            {
                // Fetch to get latest state of item
                await item.Fetch(cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Warn($"Failed to save TFS attachments to item #{item.Id}", ex);
            }
        }
    }
}
