/*
 * Collects bunches of logging events from any thread in a concurrent queue and hands them out in
 * batches, removing them from the queue as they are handed out.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ZaldaLor.Synchronizer.Tfs4jira2.Models;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services
{
    public class LoggingEventsBuffer
    {
        private readonly ConcurrentQueue<LoggingEventsBunch> loggingEventsBunchQueue = new ConcurrentQueue<LoggingEventsBunch>();

        public void AddLoggingEvent(LoggingEventsBunch loggingEventsBunch)
        {
            this.loggingEventsBunchQueue.Enqueue(loggingEventsBunch);
        }

        /// <summary>
        /// The method-level lock keeps two drains from interleaving. An Enqueue that happens during
        /// a drain lands either in this batch or in the next one.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public List<LoggingEventsBunch> GetLoggingEvents()
        {
            var loggingEventsBunchList = new List<LoggingEventsBunch>();

            // Dequeues until the queue is empty, so events keep their arrival order. An empty
            // queue gives an empty list.
            while (this.loggingEventsBunchQueue.TryDequeue(out LoggingEventsBunch loggingEventsBunch))
            {
                loggingEventsBunchList.Add(loggingEventsBunch);
            }

            return loggingEventsBunchList;
        }
    }
}
