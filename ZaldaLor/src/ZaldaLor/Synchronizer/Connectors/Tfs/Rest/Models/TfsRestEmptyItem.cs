/*
 * Represents a work item that does not exist on the server yet. It holds only a type name and a
 * project, and its Id stays 0 until something sets it. TfsRestItemsSink treats Id 0 as "create".
 * After creating the work item, it casts to this type to store the new Id and Revision. Fetch
 * loads the type's field set with no values and resets remote links, attachments and history to
 * empty collections. Comments and revisions throw EmptyObjectInvalidUsageException, and item links
 * always return the shared empty collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Attachments;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Comments;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Fetching;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models.Attachments;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models.Links;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models
{
    public class TfsRestEmptyItem : IItem, IFetchable
    {
        private readonly ITfsRestTypeFieldsSource tfsFieldsSource;
        private readonly TfsCredentials tfsCredentials;

        public int Id { get; set; }

        public IProject Project { get; }

        /// <summary>
        /// Null until Fetch has run, as are Fields and AttachmentCollection.
        /// </summary>
        public IRemoteLinkCollection RemoteLinkCollection { get; private set; }

        public IItemsLinkCollection ItemsLinkCollection => TfsRestItemsEmptyLinkCollection.Empty;

        public string TypeName { get; }

        public IFields Fields { get; private set; }

        public IRevisionCollection RevisionCollection => throw new EmptyObjectInvalidUsageException(nameof(RevisionCollection));

        /// <summary>
        /// Set by the sink from the revision the server returns when the work item is created.
        /// </summary>
        public int Revision { get; set; }

        public string State { get; set; }

        /// <summary>
        /// Constant true; this item never reports itself as unchanged.
        /// </summary>
        public bool IsDirty => true;

        public DateTime ChangedDate { get; set; }

        public ICommentCollection CommentCollection => throw new EmptyObjectInvalidUsageException(nameof(CommentCollection));
        public IAttachmentCollection AttachmentCollection { get; private set; }
        public string History { get; set; } = string.Empty;

        public TfsRestEmptyItem(
            string typeName,
            IProject project,
            TfsCredentials tfsCredentials,
            ITfsRestTypeFieldsSource tfsFieldsSource)
        {
            TypeName = typeName ?? throw new ArgumentNullException(nameof(typeName));
            Project = project ?? throw new ArgumentNullException(nameof(project));
            this.tfsCredentials = tfsCredentials ?? throw new ArgumentNullException(nameof(tfsCredentials));
            this.tfsFieldsSource = tfsFieldsSource ?? throw new ArgumentNullException(nameof(tfsFieldsSource));
        }

        public IEnumerable<string> GetExternalLinks(string linkType)
        {
            return Enumerable.Empty<string>();
        }

        public async Task Fetch(CancellationToken cancellationToken)
        {
            // An empty value dictionary is passed, so the fields come from the type definition
            // alone, with no current values.
            Fields = await tfsFieldsSource.Get(Project, TypeName, new Dictionary<string, object>(), tfsCredentials, cancellationToken).ConfigureAwait(false);
            RemoteLinkCollection = new TfsRestRemoteLinkCollection();
            AttachmentCollection = new TfsRestAttachmentCollection();
            History = string.Empty;
        }

        /// <summary>
        /// Both reason-clearing methods do nothing on this item.
        /// </summary>
        public void ClearReason() { }

        public void ClearResolvedReason() { }
    }
}
