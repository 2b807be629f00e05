/*
 * Describes a comment waiting to be created: its text and the identifier of its source comment.
 * The constructor always sets the nullable identifier.
 */
namespace ZaldaLor.Synchronizer.Connectors.Generic.Models.Comments
{
    public class CommentToCreate
    {
        public int? SourceCommentIdentifier { get; }

        public string Text { get; }

        public CommentToCreate(int sourceCommentIdentifier, string text)
        {
            SourceCommentIdentifier = sourceCommentIdentifier;
            Text = text;
        }
    }
}
