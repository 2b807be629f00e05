/*
 * Holds the nested TfsRepositoryNotFoundException, which derives directly from Exception rather
 * than SynchronizerException, so catch blocks for that hierarchy do not catch it.
 */
using System;

namespace ZaldaLor.Synchronizer.Exceptions
{
    public class CheckinsExceptions
    {
        public class TfsRepositoryNotFoundException : Exception
        {
            public TfsRepositoryNotFoundException(string message)
                : base(message)
            {
            }

            public TfsRepositoryNotFoundException(string message, Exception innerException)
                : base(message, innerException)
            {
            }
        }
    }
}
