/*
 * Builds the attachment list of a TFS work item from its REST relations. Only relations whose Rel
 * is exactly "AttachedFile" and that carry a name attribute become TfsRestAttachment objects.
 * Attached-file relations without the name are reported together in one warning that lists their
 * URLs, and are otherwise dropped. Other relation types are skipped silently, and further
 * attachments can be appended with Add.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Attachments;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models.Attachments
{
    /// <summary>
    /// Collection of attachments added to some TFS item.
    /// </summary>
    public class TfsRestAttachmentCollection : IAttachmentCollection
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsRestAttachmentCollection));

        private const string RELATION_TYPE = "AttachedFile";
        private const string RELATION_ATTRIBUTE_NAME = "name";

        private readonly ICollection<IAttachment> attachmentCollection;

        public int Count => attachmentCollection?.Count ?? 0;

        public TfsRestAttachmentCollection()
        {
            attachmentCollection = new List<IAttachment>();
        }

        public TfsRestAttachmentCollection(IEnumerable<WorkItemRelation> relations)
        {
            // A null relation list yields an empty collection and no warning.
            if (relations == null)
            {
                attachmentCollection = new List<IAttachment>();
                return;
            }

            // The relations are enumerated twice, once here and once for logging, so a lazily
            // produced sequence is evaluated twice.
            attachmentCollection = GetValidAttachments(relations);

            LogInvalidAttachments(relations);
        }

        private ICollection<IAttachment> GetValidAttachments(IEnumerable<WorkItemRelation> relations)
        {
            // The cast uses IEnumerable covariance so the TfsRestAttachment sequence can be
            // materialised as a list of IAttachment.
            return ((IEnumerable<IAttachment>)relations
               .Where(IsAttachment)
               .Where(HasNameAttribute)
               .Select(relation => new TfsRestAttachment(relation)))
               .ToList();
        }

        private void LogInvalidAttachments(IEnumerable<WorkItemRelation> relations)
        {
            var attachmentsWithoutNameAttribute = relations
              .Where(IsAttachment)
              .Where(x => !HasNameAttribute(x))
              .Select(x => x.Url)
              .ToList();

            if (attachmentsWithoutNameAttribute.Any())
            {
                Log.Warn($"Found {attachmentsWithoutNameAttribute.Count} invalid attachments. They will be ignored. " +
                         $"Reason: name attribute is missing in relation. List: {string.Join(", ", attachmentsWithoutNameAttribute)}");
            }
        }

        /// <summary>
        /// Appends as given, with no check for duplicates or null.
        /// </summary>
        public void Add(IAttachment attachment)
        {
            attachmentCollection.Add(attachment);
        }

        private bool IsAttachment(WorkItemRelation relation)
        {
            // The ordinal comparison is case-sensitive, so "attachedFile" would not count as an
            // attachment.
            return string.Equals(RELATION_TYPE, relation.Rel, StringComparison.Ordinal);
        }

        private bool HasNameAttribute(WorkItemRelation relation)
        {
            return relation.Attributes.ContainsKey(RELATION_ATTRIBUTE_NAME);
        }

        public IEnumerator<IAttachment> GetEnumerator()
        {
            return attachmentCollection.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
