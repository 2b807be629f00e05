/*
 * Exception whose message is "Unknown tag: " followed by the given tag name.
 */
using System;

namespace ZaldaLor.Synchronizer.MarkupConverter
{
    public class UnknownTagException : Exception
    {
        public UnknownTagException(string tagName) : base("Unknown tag: " + tagName)
        {
        }
    }
}
