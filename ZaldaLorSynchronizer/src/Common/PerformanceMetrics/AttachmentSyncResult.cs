/*
 * Result of an attachment sync: how many attachments were handled and their sizes, which
 * FunctionalityTimingWrapper joins into the event text.
 */
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Common.PerformanceMetrics
{
    public class AttachmentSyncResult
    {
        public int Count { get; }

        public IEnumerable<long> Sizes { get; }

        public AttachmentSyncResult(int count, IEnumerable<long> sizes)
        {
            Count = count;
            Sizes = sizes;
        }
    }
}
