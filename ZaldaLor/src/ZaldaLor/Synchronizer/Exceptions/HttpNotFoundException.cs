/*
 * Most specific type in the chain SynchronizerException, CommunicationException,
 * HttpCommunicationException, HttpNotFoundException; a catch for any of those types also catches
 * it.
 */
using System;
namespace ZaldaLor.Synchronizer.Exceptions
{
    public class HttpNotFoundException : HttpCommunicationException
    {
        public HttpNotFoundException() { }

        public HttpNotFoundException(string message)
            : base(message) { }

        public HttpNotFoundException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
