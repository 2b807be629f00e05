/*
 * Base for every analytics event, mapping shared fields to snake_case JSON names; subclasses
 * supply Type, which is written as code, while product key and origin are fixed.
 */
using System;
using Newtonsoft.Json;

namespace ZaldaLor.Synchronizer.Analytics.Events
{
    [Serializable]
    public abstract class AnalyticsEvent
    {
        /// <summary>
        /// Kept private; only its id and version reach the JSON, through SynchronizerId and
        /// SynchronizerVersion.
        /// </summary>
        private readonly InstanceInfo instanceInfo;

        protected AnalyticsEvent(in InstanceInfo instanceInfo,
                                 DateTimeOffset timestamp,
                                 string licenseId)
        {
            this.instanceInfo = instanceInfo;
            LicenseId = licenseId;
            Timestamp = timestamp;
        }

        [JsonProperty("timestamp")]
        public DateTimeOffset Timestamp { get; }
        [JsonProperty("license_id")]
        public string LicenseId { get; }
        [JsonProperty("code")]
        public abstract string Type { get; }
        [JsonProperty("product_key")]
        public string ProductKey => "com.zaldalor.tfs4jira.synchronizer";
        [JsonProperty("synchronizer_id")]
        public Guid SynchronizerId => instanceInfo.SynchronizerId;
        [JsonProperty("synchronizer_version")]
        public string SynchronizerVersion => instanceInfo.SynchronizerVersion;
        [JsonProperty("origin")]
        public string Origin => "backend";
        /// <summary>
        /// Computed when the property is read, so the JSON reflects the OS at serialization time,
        /// not at event creation.
        /// </summary>
        [JsonProperty("host_os")]
        public string HostOperatingSystem => Environment.OSVersion.VersionString;
    }
}
