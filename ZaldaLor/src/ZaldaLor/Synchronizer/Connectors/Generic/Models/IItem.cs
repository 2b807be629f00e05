/*
 * Contract for a synchronized item that is also IFetchable, so Fetch(CancellationToken) belongs to
 * the same object. It groups identity (Id, Revision, TypeName, Project), field values through
 * IFields, link, attachment and comment collections, a revision collection, and change data such
 * as State, ChangedDate and IsDirty. History is its only settable property, and ClearReason and
 * ClearResolvedReason take no arguments.
 */
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Attachments;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Comments;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Fetching;
using System;
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Connectors.Generic.Models
{
    public interface IItem : IFetchable
    {
        int Id { get; }
        IProject Project { get; }
        IRemoteLinkCollection RemoteLinkCollection { get; }
        IItemsLinkCollection ItemsLinkCollection { get; }
        string TypeName { get; }
        IFields Fields { get; }
        IRevisionCollection RevisionCollection { get; }
        int Revision { get; }
        string State { get; }
        bool IsDirty { get; }
        DateTime ChangedDate { get; }
        IAttachmentCollection AttachmentCollection { get; }
        ICommentCollection CommentCollection { get; }
        string History { get; set; }
        /// <summary>
        /// Filters by a link type string and returns plain strings, not RemoteLink objects.
        /// </summary>
        IEnumerable<string> GetExternalLinks(string linkType);

        void ClearReason();

        void ClearResolvedReason();
    }
}
