/*
 * Adapts a SOAP work item attachment to IAttachment by copying its name, length, URI and id when
 * constructed. It also builds an alternative REST-style attachment URL from the project GUID.
 * Objects built from an Attachment always report ShouldBeCreated as false.
 */
using System;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Attachments;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Models.Attachments
{
    public class TfsSoapAttachment : IAttachment
    {
        private readonly string projectGuid;

        public Attachment Attachment { get; }
        public long Id { get; }
        public virtual string Name { get; }
        public long SizeInBytes { get; }
        public virtual Uri Url { get; }
        public bool ShouldBeCreated { get; }

        /// <summary>
        /// Leaves every property null or zero, including Attachment, so GenerateUrlForInnerText
        /// would fail on an instance created this way.
        /// </summary>
        public TfsSoapAttachment()
        {
        }

        public TfsSoapAttachment(Attachment attachment, string projectGuid)
        {
            Attachment = attachment ?? throw new ArgumentNullException("attachment");
            Name = attachment.Name;
            SizeInBytes = attachment.Length;
            Url = attachment.Uri;
            ShouldBeCreated = false;
            this.projectGuid = projectGuid;
            Id = attachment.Id;
        }

        public TfsSoapAttachment(string path, string projectGuid) : this(new Attachment(path), projectGuid)
        {
        }

        public Uri GenerateUrlForInnerText()
        {
            string url = Attachment.Uri.ToString();
            int index = url.IndexOf("WorkItemTracking", StringComparison.InvariantCulture);
            // Both a missing segment (-1) and a match at position 0 return the original Uri.
            if (index > 0)
            {
                return new Uri(url.Remove(index) + projectGuid + "/_apis/wit/attachments/" + Attachment.FileGuid + "?fileName=" +
                               Uri.EscapeDataString(Name));
            }
            return Attachment.Uri;
        }

        public override string ToString()
        {
            return string.Format("\"{0}\" ({1})", Name, SizeInBytes);
        }
    }
}
