using System;

namespace ZaldaLor.Synchronizer.Exceptions
{
    /// <summary>
    /// A field holds a value that cannot be used.
    /// </summary>
    public class InvalidFieldValueException : Exception
    {
        public InvalidFieldValueException(string message) : base(message)
        {
        }
    }
}
