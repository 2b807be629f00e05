/*
 * Uploads a local file to TFS or Azure DevOps as a work-item attachment and records the result on
 * the item. PostAttachment first reads the file's name and byte length from disk. It then opens
 * the file and blocks on the REST client's CreateAttachmentAsync, scoped to the item's project id.
 * The returned URL, with the name and size, is added to the item's AttachmentCollection. A fixed
 * size limit is published through AttachmentFileSizeLimit.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Sources;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Attachments;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models.Attachments;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources;

public class TfsRestAttachmentSource : IAttachmentSource
    {
        /// <summary>
        /// 61,440,000 bytes, which is 60,000 × 1024.
        /// </summary>
        private const long MAX_ATTACHMENT_SIZE_LIMIT = 61440000L;
        private readonly TfsCredentials tfsCredentials;
        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;

        public long AttachmentFileSizeLimit => MAX_ATTACHMENT_SIZE_LIMIT;

        public TfsRestAttachmentSource(TfsCredentials tfsCredentials, ITfsRestConnectionFactory tfsRestConnectionFactory)
        {
            this.tfsCredentials = tfsCredentials ?? throw new ArgumentNullException(nameof(tfsCredentials));
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException(nameof(tfsRestConnectionFactory));
        }

        public void PostAttachment(string filePath, IItem workItem, SynchronizationContext context, CancellationToken cancellationToken = new CancellationToken())
        {
            var attachment = CreateTfsAttachmentCreationInfo(filePath);

            // The upload reads raw bytes from BaseStream, so the StreamReader's text decoding
            // plays no part; both usings dispose the same underlying file handle.
            using (var fileReader = new StreamReader(attachment.Path))
            using (var reader = fileReader.BaseStream)
            {
                // Guid.Parse throws FormatException if the project id is not a GUID. Blocking on
                // .Result means a failed upload surfaces wrapped in an AggregateException.
                var result = tfsRestConnectionFactory.Create(tfsCredentials).GetClient<WorkItemTrackingHttpClient>()
                    .CreateAttachmentAsync(reader, Guid.Parse(workItem.Project.Id), attachment.Name, cancellationToken: cancellationToken).Result;

                // The size stored is the one read by FileInfo before the upload, not a value
                // returned by the server.
                workItem.AttachmentCollection.Add(new TfsRestAttachment(attachment.Name, attachment.SizeInBytes, result.Url));
            }
        }

        private TfsAttachmentCreationInfo CreateTfsAttachmentCreationInfo(string filePath)
        {
            // FileInfo.Length throws FileNotFoundException when the path does not exist, so a
            // missing file fails before any network call.
            var file = new FileInfo(filePath);

            return new TfsAttachmentCreationInfo(filePath, file.Name, file.Length);
        }
    }
