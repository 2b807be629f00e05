/*
 * Abstract base for comments that carry text, author, revision and creation time; only subclasses
 * can set these values.
 */
using System;

namespace ZaldaLor.Synchronizer.Connectors.Generic.Models.Comments
{
    public abstract class Comment
    {
        public string Text { get; protected set; }
        public string Author { get; protected set; }
        public int Revision { get; protected set; }
        public DateTimeOffset CreatedAt { get; protected set; }
        public abstract bool IsReferentialComment { get; }
    }
}
