/*
 * Base collection that enumerates existing comments from a sequence supplied by a subclass. It
 * also keeps a separate queue of comments waiting to be created, which grows through Add, rejects
 * null and is emptied only by ClearCommentsToCreate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Comments;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Models
{
    public abstract class TfsCommentCollection : ICommentCollection
    {
        protected abstract IEnumerable<Comment> Comments { get; }

        /// <summary>
        /// AsEnumerable hands out the live list itself, so a caller enumerating later also sees
        /// comments added after this property was read.
        /// </summary>
        public IEnumerable<CommentToCreate> CommentsToCreate => this.commentsToBeCreated.AsEnumerable();
        private readonly List<CommentToCreate> commentsToBeCreated = new List<CommentToCreate>();

        public void Add(CommentToCreate commentToCreate)
        {
            if (commentToCreate is null)
            {
                throw new ArgumentNullException(nameof(commentToCreate));
            }
            this.commentsToBeCreated.Add(commentToCreate);
        }

        public void ClearCommentsToCreate()
        {
            this.commentsToBeCreated.Clear();
        }


        public virtual IEnumerator<Comment> GetEnumerator()
        {
            return this.Comments.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
