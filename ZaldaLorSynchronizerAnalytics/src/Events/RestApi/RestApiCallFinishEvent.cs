/*
 * Adds the response code to a REST call event and tags it "rest_api_call_finished". The code is a
 * string here, while IAnalytics.RestApiCallFinished takes an int.
 */
using Newtonsoft.Json;
using System;

namespace ZaldaLor.Synchronizer.Analytics.Events.RestApi
{
    internal class RestApiCallFinishEvent : RestApiCallEvent
    {
        public RestApiCallFinishEvent(InstanceInfo instanceInfo, DateTimeOffset timestamp,
            string methodType, string path, string responseCode)
            : base(instanceInfo, timestamp, methodType, path)
        {
            ResponseCode = responseCode;
        }

        [JsonProperty("response_code")]
        public string ResponseCode { get; }

        public override string Type => "rest_api_call_finished";
    }
}
