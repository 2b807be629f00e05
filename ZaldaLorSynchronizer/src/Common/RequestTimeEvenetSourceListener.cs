/*
 * In-process event listener that, as each event source is created, turns on every event of the
 * source with the name held in its constant, at all levels and keywords.
 */
using System.Diagnostics.Tracing;

namespace ZaldaLor.Synchronizer.Common
{
    public class RequestTimeEvenetSourceListener : EventListener
    {
        /// <summary>
        /// Must match the Name in RequestTimeEventSource's EventSource attribute, or this listener
        /// enables nothing.
        /// </summary>
        public const string PERFORMANCE_TFS_4_JIRA_EVENT_METRIC_NAME = "Evdetia-TFS4JIRA";
        protected override void OnEventSourceCreated(EventSource eventSource)
        {
            base.OnEventSourceCreated(eventSource);

            if (eventSource.Name == PERFORMANCE_TFS_4_JIRA_EVENT_METRIC_NAME)
            {
                EnableEvents(eventSource, EventLevel.LogAlways, EventKeywords.All);
            }
        }
    }
}
