using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Attachments;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Models.Attachments
{
    /// <summary>
    /// Wraps a SOAP AttachmentCollection in an IAttachmentCollection. It keeps an IAttachment list
    /// built at construction alongside the underlying collection, and Add writes to both. A null
    /// source gives an empty list with no underlying collection behind it.
    /// </summary>
    public class TfsSoapAttachmentCollection : IAttachmentCollection
    {
        private readonly AttachmentCollection workItemAttachments;

        private readonly IList<IAttachment> attachmentCollection;

        /// <summary>
        /// Every SOAP attachment is wrapped once here with the same projectGuid, so the list
        /// reflects the collection only as it stood at construction.
        /// </summary>
        public TfsSoapAttachmentCollection(AttachmentCollection workItemAttachments, string projectGuid)
        {
            if (workItemAttachments == null)
            {
                attachmentCollection = new List<IAttachment>();
            }
            else
            {
                this.workItemAttachments = workItemAttachments;
                attachmentCollection = workItemAttachments
                                        .Cast<Attachment>()
                                        .Select(attachment => new TfsSoapAttachment(attachment, projectGuid))
                                        .Cast<IAttachment>()
                                        .ToList();
            }
        }

        public int Count => attachmentCollection?.Count ?? 0;

        /// <summary>
        /// The list is updated first. If this object was built from null, or the argument is not a
        /// TfsSoapAttachment, the second statement throws with the item already added to the list.
        /// </summary>
        public void Add(IAttachment attachment)
        {
            attachmentCollection.Add(attachment);
            workItemAttachments.Add(((TfsSoapAttachment)attachment).Attachment);
        }

        /// <summary>
        /// Enumerates only the wrapper list, so attachments added to the SOAP collection directly
        /// are not seen.
        /// </summary>
        public IEnumerator<IAttachment> GetEnumerator()
        {
            return attachmentCollection.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
