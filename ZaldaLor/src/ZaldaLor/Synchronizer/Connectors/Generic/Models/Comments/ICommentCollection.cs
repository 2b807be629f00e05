/*
 * Enumerates Comment objects and separately exposes CommentToCreate entries. Add takes a
 * CommentToCreate, not a Comment, so the two sequences hold different types.
 */
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Connectors.Generic.Models.Comments
{
    public interface ICommentCollection : IEnumerable<Comment>
    {
        IEnumerable<CommentToCreate> CommentsToCreate { get; }

        void ClearCommentsToCreate();
        void Add(CommentToCreate commentToCreate);
    }
}
