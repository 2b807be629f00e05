/*
 * Serializable synchronization failure that can record which direction failed. Only the two
 * constructors that take a direction set Direction; the others leave it at the enum's default
 * value.
 */
using System;
using System.Runtime.Serialization;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Exceptions {
    [Serializable]
    public class SynchronizationException : Exception
	{
        public SynchronizationDirection Direction { get; }
        public SynchronizationException(string message) : base(message) { }
        public SynchronizationException(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// Reuses inner.Message as its own message, so a null inner throws NullReferenceException
        /// before the base constructor runs.
        /// </summary>
        public SynchronizationException(SynchronizationDirection direction, Exception inner) : base(inner.Message, inner)
        {
            Direction = direction;
        }

        public SynchronizationException(string message, SynchronizationDirection direction) : base(message)
        {
            Direction = direction;
        }

        protected SynchronizationException(
        SerializationInfo info,
        StreamingContext context) : base(info, context) { }
    }
}
