/*
 * CommunicationException is a SynchronizerException subtype with the three standard constructors;
 * HttpCommunicationException and HttpNotFoundException derive from it.
 */
using System;

namespace ZaldaLor.Synchronizer.Exceptions
{
    public class CommunicationException : SynchronizerException
    {
        public CommunicationException() { }

        public CommunicationException(string message)
            : base(message) { }

        public CommunicationException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
