/*
 * Exception thrown when a member of an empty placeholder item that holds no data is read;
 * TfsRestEmptyItem throws it with the property name as its message.
 */
using System;
using System.Runtime.Serialization;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models
{
    public class EmptyObjectInvalidUsageException: Exception
    {
        public EmptyObjectInvalidUsageException() { }

        public EmptyObjectInvalidUsageException(string message) : base(message) { }

        public EmptyObjectInvalidUsageException(string message, Exception innerException) : base(message, innerException) { }

        protected EmptyObjectInvalidUsageException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
