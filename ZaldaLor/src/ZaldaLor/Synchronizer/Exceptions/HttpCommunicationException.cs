/*
 * Adds an HTTP level under CommunicationException: catching HttpCommunicationException also
 * catches HttpNotFoundException, and catching CommunicationException catches both.
 */
using System;
namespace ZaldaLor.Synchronizer.Exceptions
{
    public class HttpCommunicationException : CommunicationException
    {
        public HttpCommunicationException() { }

        public HttpCommunicationException(string message)
            : base(message) { }

        public HttpCommunicationException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
