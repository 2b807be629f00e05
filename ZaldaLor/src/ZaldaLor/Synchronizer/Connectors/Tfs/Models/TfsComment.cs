/*
 * A comment on the TFS side, built from plain text, from a client-library WorkItemComment, from
 * explicit values, or from a JSON token returned by the REST API.
 */
using System;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Comments;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Models
{
    public class TfsComment : Comment
    {
        /// <summary>
        /// Referential comments are recognized by a fixed prefix at the start of the text, compared
        /// with the current culture's rules.
        /// </summary>
        public override bool IsReferentialComment => Text.StartsWith("##TFS4JIRA_");

        public TfsComment(string text)
        {
            Text = text;
        }

        public TfsComment(WorkItemComment comment)
        {
            Text = comment.Text;
            Revision = comment.Revision;
            Author = comment.RevisedBy.DisplayName;
            CreatedAt = comment.RevisedDate;
        }

        public TfsComment(string text, int revision, string author, DateTimeOffset createdAt)
        {
            Text = text;
            Revision = revision;
            Author = author;
            CreatedAt = createdAt;
        }

        public TfsComment(JToken commentFromRestApi)
        {
            // Takes the rendered text, fixes the revision at 0 and tolerates a missing createdBy
            // object. createdDate must be present and parseable, otherwise Parse throws.
            Text = commentFromRestApi.Value<string>("renderedText");
            Revision = 0;
            Author = commentFromRestApi.Value<JToken>("createdBy")?.Value<string>("displayName");
            CreatedAt = DateTimeOffset.Parse(commentFromRestApi.Value<string>("createdDate"));
        }

        /// <summary>
        /// Returns a new instance that keeps every value of the input except the revision; the
        /// input itself is not changed.
        /// </summary>
        public static TfsComment CopyWithUpdatedRevision(TfsComment comment, int revision)
        {
            return new TfsComment(comment.Text, revision, comment.Author, comment.CreatedAt);
        }
    }
}
