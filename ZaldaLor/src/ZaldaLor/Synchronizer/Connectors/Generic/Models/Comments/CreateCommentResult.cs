/*
 * Records the outcome of creating a comment by pairing the requested CommentToCreate with the
 * integer identifier the new comment received.
 */
namespace ZaldaLor.Synchronizer.Connectors.Generic.Models.Comments
{
    public class CreateCommentResult
    {
        
        public CommentToCreate CommentToCreate { get; }

        public int CreatedCommentIdentifier { get; }

        public CreateCommentResult(CommentToCreate commentToCreate, int createdCommentIdentifier)
        {
            CommentToCreate = commentToCreate;
            CreatedCommentIdentifier = createdCommentIdentifier;
        }
    }
}
