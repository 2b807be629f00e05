/*
 * Exception type with the three standard constructors and no state beyond a message and an inner
 * exception, so it is told apart from other exceptions only by its type.
 */
using System;
using Microsoft.TeamFoundation.Common;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Exceptions
{
    public class TfsConnectionException : System.Exception
    {
        public TfsConnectionException()
        {
        }

        public TfsConnectionException(string message) : base(message)
        {
        }

        public TfsConnectionException(string message, System.Exception innerException) : base(message, innerException)
        {
        }
    }
}
