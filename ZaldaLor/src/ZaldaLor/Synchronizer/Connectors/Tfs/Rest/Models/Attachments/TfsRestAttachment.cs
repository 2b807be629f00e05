/*
 * Wraps one TFS work item attachment for the generic IAttachment model. Built from a server
 * relation, it describes an existing file (ShouldBeCreated false) and precomputes a download URL
 * that carries the file name. Built from name, size and URL, it describes a file still to be
 * created.
 */
using System;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Attachments;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models.Attachments
{
    /// <summary>
    /// Tfs representation of the attached file.
    /// </summary>
    public class TfsRestAttachment : IAttachment
    {
        private const string ATTRIBUTE_NAME = "name";
        private const string ATTRIBUTE_RESOURCE_SIZE = "resourceSize";
        private const string ATTRIBUTE_ID = "id";

        public long Id { get; }

        public virtual string Name { get; }

        public long SizeInBytes { get; }

        public virtual Uri Url { get; }

        public bool ShouldBeCreated { get; }

        private Uri UrlForInnerText { get; }

        public TfsRestAttachment()
        {
        }

        public TfsRestAttachment(WorkItemRelation relation)
        {
            // The name attribute is read with the indexer, so the relation must carry it;
            // TfsRestAttachmentCollection passes only relations that do.
            Name = relation.Attributes[ATTRIBUTE_NAME].ToString();
            Url = new Uri(relation.Url);
            ShouldBeCreated = false;
            // A query-only relative URI keeps the base path and replaces its query, so base
            // .../attachments/abc with name "a b.txt" gives
            // .../attachments/abc?filename=a%20b.txt.
            UrlForInnerText = new Uri(Url, "?filename=" + $"{Uri.EscapeDataString(Name)}");

            // The TryGetValue result is ignored, so a missing size or id does not fail
            // construction.
            relation.Attributes.TryGetValue(ATTRIBUTE_RESOURCE_SIZE, out long sizeInBytes);
            SizeInBytes = sizeInBytes;

            relation.Attributes.TryGetValue(ATTRIBUTE_ID, out long id);
            Id = id;
        }

        /// <summary>
        /// UrlForInnerText is left unset here, so GenerateUrlForInnerText returns null for
        /// attachments made this way or by the parameterless constructor.
        /// </summary>
        public TfsRestAttachment(string name, long sizeInBytes, string url)
        {
            Name = name;
            SizeInBytes = sizeInBytes;
            Url = new Uri(url);
            ShouldBeCreated = true;
        }

        /// <summary>
        /// Returns url for inner text with filename parameter.
        /// </summary>
        public Uri GenerateUrlForInnerText()
        {
            return UrlForInnerText;
        }

        public override string ToString()
        {
            return $"\"{Name}\" ({SizeInBytes})";
        }
    }
}
