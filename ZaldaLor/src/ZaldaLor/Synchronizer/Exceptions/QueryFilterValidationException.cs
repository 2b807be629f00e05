/*
 * Plain Exception carrying only the validation message supplied by the caller.
 */
using System;
namespace ZaldaLor.Synchronizer.Exceptions
{
    public class QueryFilterValidationException : Exception
    {
        public QueryFilterValidationException(string message) : base(message)
        {
        }
    }
}
