/*
 * Marks the start of a REST call with just the method and path from RestApiCallEvent, tagged
 * "rest_api_call_started".
 */
using Newtonsoft.Json;
using System;

namespace ZaldaLor.Synchronizer.Analytics.Events.RestApi
{
    internal class RestApiCallStartEvent : RestApiCallEvent
    {
        public RestApiCallStartEvent(InstanceInfo instanceInfo, DateTimeOffset timestamp,
            string methodType, string path)
            : base(instanceInfo, timestamp, methodType, path)
        {
        }

        public override string Type => "rest_api_call_started";
    }
}
