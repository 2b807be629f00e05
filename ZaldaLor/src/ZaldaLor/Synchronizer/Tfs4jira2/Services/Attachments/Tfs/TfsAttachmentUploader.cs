/*
 * Uploads a local file as an attachment to a TFS work item through the context's TFS connector. It
 * posts the file to the attachment source, then blocks until the items sink has created the
 * attachments on the work item. Failures are logged as warnings and the attachment is skipped.
 * Afterwards the file is passed for deletion unless the caller opts out, and errors from that
 * deletion are only logged.
 */
using System;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments.Jira;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments.Tfs
{
    public class TfsAttachmentUploader : ITfsAttachmentUploader
    {
        public void PostAttachmentToTfs(IItem workItem, string filePath, SynchronizationContext context,
            System.Threading.CancellationToken cancellationToken, bool deleteTmpFileAfterUpload = true)
        {
            Log.Debug($"Posting attachment: {filePath}) to TFS work item #{workItem.Id}");
            try
            {
                // Posting the file comes first, and creating the attachments comes second. Both
                // receive the same work item and cancellation token.
                context.TfsConnector.GetAttachmentSource().PostAttachment(filePath, workItem, context, cancellationToken);

                // SynchronouslyGetResult makes the async call block, so the method returns only
                // after the attachments have been created or have failed.
                context.TfsConnector.GetItemsSink().CreateAttachmentsAsync(workItem, cancellationToken)
                    .SynchronouslyGetResult();
            }
            catch (Exception e)
            {
                // Any exception, including cancellation, ends here and is not rethrown, so the
                // caller keeps going.
                Log.Warn($"Error saving attachment. {e.Message}. {nameof(filePath)}: {filePath} {nameof(workItem)}.{nameof(WorkItem.Id)}: {workItem.Id}'. This attachment will be skipped.");
            }
            finally
            {
                try
                {
                    // A caller can pass false to keep the file, for example to reuse it after this
                    // call.
                    if (deleteTmpFileAfterUpload)
                    {
                        AttachmentPathUtils.SafeDelete(filePath);
                    }
                }
                catch (Exception e)
                {
                    // A failure to delete is logged at debug level only, so it never hides the
                    // result of the upload.
                    Log.Debug("There was an error during deletion of file in cache after uploading it. Known issue.", e);
                }
            }
        }

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(JiraAttachmentUploader));
    }
}
