/*
 * Records a change of analytics consent as an event with an empty licence id.
 */
using System;
using Newtonsoft.Json;

namespace ZaldaLor.Synchronizer.Analytics.Events
{
    public class AnalyticsConsentSetEvent : AnalyticsEvent
    {
        public AnalyticsConsentSetEvent(InstanceInfo instanceInfo, DateTimeOffset timestamp, bool consentValue) :
            base(instanceInfo, timestamp, licenseId: string.Empty)
        {
            // bool.ToString gives True or False, so the JSON carries the string "true" or "false"
            // rather than a JSON boolean.
            ConsentValue = consentValue.ToString().ToLowerInvariant();
        }

        [JsonProperty("consent_value")]
        public string ConsentValue { get; }
        public override string Type => "analytics_consent_set";
    }
}
