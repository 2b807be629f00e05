/*
 * Serializes a batch of events to a JSON array with Json.NET, writing enums by name through one
 * shared StringEnumConverter, and reports application/json as the media type.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using ZaldaLor.Synchronizer.Analytics.Events;

namespace ZaldaLor.Synchronizer.Analytics
{
    internal class AnalyticsEventSerializer : IAnalyticsEventSerializer
    {
        private static readonly StringEnumConverter StringEnumConverter = new StringEnumConverter();

        public string Serialize<TAnalyticsEvent>(IReadOnlyCollection<TAnalyticsEvent> analyticsEventBatch) where TAnalyticsEvent : AnalyticsEvent
        {
            return JsonConvert.SerializeObject(analyticsEventBatch, StringEnumConverter);
        }

        public string MediaType { get; } = "application/json";
    }
}
