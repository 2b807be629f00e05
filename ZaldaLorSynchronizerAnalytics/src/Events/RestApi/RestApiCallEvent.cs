/*
 * Abstract base for REST call events that holds the HTTP method and path, and it always hands
 * string.Empty to the base as the license id.
 */
using Newtonsoft.Json;
using System;

namespace ZaldaLor.Synchronizer.Analytics.Events.RestApi
{
    internal abstract class RestApiCallEvent : AnalyticsEvent
    {
        protected RestApiCallEvent(InstanceInfo instanceInfo, DateTimeOffset timestamp,
            string methodType, string path)
            : base(in instanceInfo, timestamp, string.Empty)
        {
            MethodType = methodType;
            Path = path;
        }

        [JsonProperty("rest_method_type")]
        public string MethodType { get; }

        [JsonProperty("rest_path")]
        public string Path { get; }
    }
}
