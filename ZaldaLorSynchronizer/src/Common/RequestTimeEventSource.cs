/*
 * ETW event source that records request durations and sync timings under the name the listener
 * enables. Each public method writes one event whose ID matches its Event attribute. The keywords
 * are powers of two, so a listener can filter on any combination of them. Log is the shared
 * instance that the callers shown write through.
 */
using System.Diagnostics.Tracing;

namespace ZaldaLor.Synchronizer.Common
{
    [EventSource(Name = "Evdetia-TFS4JIRA")]
    public sealed class RequestTimeEventSource : EventSource
    {
        /// <summary>
        /// Bit flags that combine by OR; for example, JiraCall | ItemSync is 17.
        /// </summary>
        public static class Keywords
        {
            public const EventKeywords JiraCall = (EventKeywords)1;
            public const EventKeywords AzureCall = (EventKeywords)2;
            public const EventKeywords CommentsSync = (EventKeywords)4;
            public const EventKeywords AttachmentsSync = (EventKeywords)8;
            public const EventKeywords ItemSync = (EventKeywords)16;
        }

        public static readonly RequestTimeEventSource Log = new RequestTimeEventSource();

        /// <summary>
        /// The Message formats only the URL and the duration; the method and content length are
        /// still written as payload.
        /// </summary>
        [Event(1, Keywords = Keywords.JiraCall, Message = "Jira request under {0} took {1} ms")]
        public void JiraRequestFinished(string url, string httpMethod, long duration, string contentLength)
        {
            // The arguments to WriteEvent must keep the same order and types as the method's
            // parameters, so the generated manifest describes the payload correctly.
            WriteEvent(1, url, httpMethod, duration, contentLength);
        }

        [Event(2, Keywords = Keywords.AzureCall, Message = "Azure request under {0} took {1} ms")]
        public void AzureRequestFinished(string url, string httpMethod, long duration, string contentLength)
        {
            WriteEvent(2, url, httpMethod, duration, contentLength);
        }

        /// <summary>
        /// Event IDs here reuse the keyword values (1, 2, 4, 8, 16) rather than running in
        /// sequence, and each must stay unique within the source.
        /// </summary>
        [Event(4, Keywords = Keywords.CommentsSync)]
        public void CommentsSyncFinished(string name, long duration, int elementsNumber)
        {
            WriteEvent(4, name, duration, elementsNumber);
        }

        [Event(8, Keywords = Keywords.AttachmentsSync)]
        public void AttachmentSyncFinished(string name, long duration, int attachmentsCount, string sizesAsString)
        {
            WriteEvent(8, name, duration, attachmentsCount, sizesAsString);
        }

        [Event(16, Keywords = Keywords.ItemSync)]
        public void SingleItemSync(string name, long duration)
        {
            WriteEvent(16, name, duration);
        }
    }
}
