/*
 * Adapts a TFS client WorkItem to the IItem model. Scalar properties read the wrapped work item
 * directly, while fields, revisions, links, attachments and comments are wrapped on first access
 * and cached. The revision list and remote link list are copied when first built, so they keep
 * what they held then. Fetch calls SyncToLatest and rebuilds only the attachment wrapper, and an
 * implicit conversion hands the raw WorkItem back to TFS code.
 */
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Attachments;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Comments;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Fetching;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Models.Attachments;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Models.Links;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Models
{
    public class TfsSoapItem : IItem, IFetchable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsSoapItem));

        private readonly WorkItem workItem;
        private IRemoteLinkCollection remoteLinkCollection;
        private IAttachmentCollection attachmentCollection;
        private IItemsLinkCollection itemsLinkCollection;
        private TfsSoapRevisionCollection revisionCollection;
        private IFields fields;
        private TfsSoapCommentsCollection commentsCollection;

        public virtual int Id
        {
            get { return workItem.Id; }
        }

        /// <summary>
        /// Set only by the two work-item constructors from the TFS project's Guid and name, and
        /// AttachmentCollection reads its Id.
        /// </summary>
        public IProject Project { get; }

        public IRevisionCollection RevisionCollection
        {
            // TfsSoapRevisionCollection copies the revisions into a list on first read, and this
            // cached instance does not see revisions added afterwards.
            get { return revisionCollection ?? (revisionCollection = new TfsSoapRevisionCollection(workItem.Revisions)); }
        }

        public IRemoteLinkCollection RemoteLinkCollection
        {
            get { return remoteLinkCollection ?? (remoteLinkCollection = new TfsSoapRemoteLinkCollection(workItem.Links)); }
        }

        public IItemsLinkCollection ItemsLinkCollection
        {
            get { return itemsLinkCollection ?? (itemsLinkCollection = new TfsSoapItemsLinkCollection(workItem)); }
        }

        public string TypeName
        {
            get { return workItem.Type.Name; }
        }

        public IFields Fields
        {
            get { return fields ?? (fields = new TfsSoapFields(workItem.Fields)); }
        }

        public int Revision
        {
            get { return workItem.Revision; }
        }

        public string State
        {
            get { return workItem.State; }
        }

        public bool IsDirty
        {
            get { return workItem.IsDirty; }
        }

        public System.DateTime ChangedDate
        {
            get
            {
                // ToUniversalTime treats a value of Local or Unspecified kind as local time before
                // converting.
                return workItem.ChangedDate.ToUniversalTime();
            }
        }

        public IAttachmentCollection AttachmentCollection
        {
            get { return attachmentCollection ?? (attachmentCollection = new TfsSoapAttachmentCollection(workItem.Attachments, Project.Id)); }
        }

        public ICommentCollection CommentCollection
        {
            // Built from RevisionCollection, which it fills on first use, so comments reflect the
            // revisions cached at that moment.
            get { return commentsCollection ?? (commentsCollection = new TfsSoapCommentsCollection(RevisionCollection)); }
        }

        public string History
        {
            get
            {
                return workItem.History;
            }

            set
            {
                workItem.History = value;
            }
        }

        public TfsSoapItem()
        {

        }

        public TfsSoapItem(WorkItemType workItemType)
        {
            this.workItem = new WorkItem(workItemType);
            Project = new TfsProject(workItemType.Project.Guid.ToString(), workItemType.Project.Name);
        }

        public TfsSoapItem(WorkItem workItem)
        {
            this.workItem = workItem;
            Project = new TfsProject(workItem.Project.Guid.ToString(), workItem.Project.Name);
        }

        /// <summary>
        /// Returns the same wrapped instance, not a copy, so TFS client calls act on this item's
        /// state.
        /// </summary>
        public static implicit operator WorkItem(TfsSoapItem tfsSoapItem)
        {
            return tfsSoapItem.workItem;
        }



        /// <summary>
        /// Iterator method: nothing runs until the result is enumerated, and each enumeration reads
        /// the live link list again.
        /// </summary>
        public IEnumerable<string> GetExternalLinks(string linkType)
        {
            // Items with no external links return an empty sequence without walking Links.
            if (workItem.ExternalLinkCount >= 1)
            {
                foreach (var link in workItem.Links.OfType<ExternalLink>())
                {
                    if (link.LinkTypeEnd.Name == linkType)
                    {
                        yield return link.LinkedArtifactUri;
                    }
                }
            }
        }

        public Task Fetch(CancellationToken cancellationToken)
        {
            // After the item is reloaded, the attachment wrapper is rebuilt from the refreshed
            // attachments, and the token is not consulted.
            workItem.SyncToLatest();
            attachmentCollection = new TfsSoapAttachmentCollection(workItem.Attachments, Project.Id);

            return Task.CompletedTask;
        }
        public void ClearReason()
        {
        }

        public void ClearResolvedReason()
        {
        }
    }
}
