/*
 * An InvalidOperationException whose message names the type of an object used before its fetch
 * step was run. The protected constructor supports serialization.
 */
using System;
using System.Runtime.Serialization;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Fetching
{
    public class FetchWasNotInvokedException : InvalidOperationException
    {
        public FetchWasNotInvokedException(string typeName) : base($"Fetch was not invoked for object of {typeName} type")
        {
        }

        protected FetchWasNotInvokedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
