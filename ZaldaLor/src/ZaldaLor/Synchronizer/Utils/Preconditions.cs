/*
 * Throws NullReferenceException carrying the given message when the object is null, and otherwise
 * returns.
 */
using System;

namespace ZaldaLor.Synchronizer.Utils
{
    public class Preconditions
    {
        public static void checkNotNull(object obj, string message)
        {
            if (obj == null)
            {
                throw new NullReferenceException(message);
            }
        }
    }
}
