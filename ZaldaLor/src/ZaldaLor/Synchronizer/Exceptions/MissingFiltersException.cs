/*
 * ApplicationException raised with a caller-supplied message; it adds no data of its own.
 */
using System;
namespace ZaldaLor.Synchronizer.Exceptions
{
    public class MissingFiltersException : ApplicationException
    {
        public MissingFiltersException(string message)
            : base(message)
        {
        }
    }
}
