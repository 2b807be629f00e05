/*
 * Turns a work item's revisions into comments. Each revision in the injected collection is cast to
 * TfsSoapRevision and mapped by Create into a TfsComment built from its History, Rev, ChangedBy
 * and ChangedDate. A comment is kept only when its Text passes the IsNullOrEmpty check.
 */
using System.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Comments;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Utils;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Models
{
    public class TfsSoapCommentsCollection : TfsCommentCollection
    {
        private readonly IRevisionCollection revisionCollection;


        /// <summary>
        /// The query is lazy, so it runs again on each enumeration, and Cast throws if an element
        /// is not a TfsSoapRevision.
        /// </summary>
        protected override System.Collections.Generic.IEnumerable<Comment> Comments => revisionCollection.Cast<TfsSoapRevision>()
        .Select(Create)
        .Where(revision => !revision.Text.IsNullOrEmpty());

        public TfsSoapCommentsCollection()
        {
        }

        public TfsSoapCommentsCollection(IRevisionCollection revisionCollection)
        {
            this.revisionCollection = revisionCollection;
        }

        public TfsComment Create(TfsSoapRevision revision)
        {
            return new TfsComment(revision.History, revision.Rev, revision.ChangedBy,  revision.ChangedDate);
        }
    }
}
