/*
 * Base of the communication exception chain; CommunicationException and its HTTP subtypes derive
 * from it, and it adds nothing beyond Exception.
 */
using System;
namespace ZaldaLor.Synchronizer.Exceptions
{
    public class SynchronizerException : Exception
    {
        public SynchronizerException() { }

        public SynchronizerException(string message)
            : base(message) { }

        public SynchronizerException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
