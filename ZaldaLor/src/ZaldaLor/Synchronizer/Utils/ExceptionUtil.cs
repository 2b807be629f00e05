/*
 * Follows InnerException links to the deepest exception. One without an inner exception is
 * returned itself, and null yields null.
 */
using System;

namespace ZaldaLor.Synchronizer.Utils
{
    public static class ExceptionUtil
    {
        public static Exception GetInnerException(this Exception exception)
        {
            var finalException = exception;
            var innerException = exception;

            while (innerException != null)
            {
                finalException = innerException;
                innerException = finalException.InnerException;
            }

            return finalException;
        }
    }
}
