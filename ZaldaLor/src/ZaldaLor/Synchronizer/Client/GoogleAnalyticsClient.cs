/*
 * Sends usage events and timing measurements to the analytics collect endpoint as form-style POST
 * bodies. Each public method builds a dictionary for its kind of hit. Send then joins it with a
 * common parameter set (protocol version, tracking id and client id) and posts it through a client
 * from the injected factory. The regular methods do nothing when IsAnalyticsOn is false, and they
 * use the synchronizer GUID as the client id. The anonymous method calls Send unconditionally and
 * uses the value derived from the site name instead. Send awaits the post but does not inspect the
 * response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using ZaldaLor.Synchronizer.Context;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Helpers;
using ZaldaLor.Synchronizer.Common.Http;

namespace ZaldaLor.Synchronizer.Client
{
    public class GoogleAnalyticsClient: IGoogleAnalyticsClient
    {
        /// <summary>
        /// Null when the host has no site name. Only the anonymous parameter set reads it, which
        /// only the anonymous event sends.
        /// </summary>
        private static readonly string GoodEnoughCid = HostingEnvironment.SiteName?.GetHashCode().ToString();
        private readonly IApplicationSettingsService applicationSettingsService;
        private readonly IHttpClientFactory httpClientFactory;
        /// <summary>
        /// Copied once in the constructor, so a later change to the setting does not reach this
        /// instance; IsAnalyticsOn, by contrast, is read again on every call.
        /// </summary>
        private readonly Guid synchronizerGuid;

        public GoogleAnalyticsClient(IApplicationSettingsService applicationSettingsService, IHttpClientFactory httpClientFactory)
        {
            this.applicationSettingsService = applicationSettingsService ?? throw new ArgumentNullException(nameof(applicationSettingsService));
            this.httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));

            synchronizerGuid = applicationSettingsService.SynchronizerGuid;
        }

        public Task SendEvent(string category, string action, string label = null, int? value = null)
        {
            if (!applicationSettingsService.IsAnalyticsOn)
            {
                return Task.CompletedTask;
            }

            return Send(PreparePostData(category.ToLowerSafe(), action.ToLowerSafe(), label.ToLowerSafe(), value), GetCommonAnalyticsParams);
        }

        public Task SendEvent(string category, string action, Dictionary<string, string> additionalData, string label = null, int? value = null)
        {
            if (!applicationSettingsService.IsAnalyticsOn)
            {
                return Task.CompletedTask;
            }

            var data = PreparePostData(category.ToLowerSafe(), action.ToLowerSafe(), label.ToLowerSafe(), value);

            // If merging additionalData leaves a v, tid or cid key in the dictionary, the
            // ToDictionary call in PreparePostDataString throws on the duplicate key when it meets
            // the common parameters.
            return Send(data.Merge(additionalData), GetCommonAnalyticsParams);
        }

        public Task SendTimingEvent(string category, string variable, TimeSpan timeSpan, string label = null)
        {
            if (!applicationSettingsService.IsAnalyticsOn)
            {
                return Task.CompletedTask;
            }

            // The cast truncates fractional milliseconds toward zero; for example, a 1.5 second
            // span sends utt=1500 and a 2.9 ms span sends utt=2.
            return Send(PrepareTimingPostData(category.ToLowerSafe(), variable.ToLowerSafe(), (int)timeSpan.TotalMilliseconds, label.ToLowerSafe()), GetCommonAnalyticsParams);
        }

        /// <summary>
        /// Sends even when analytics are off, using the anonymous parameters instead of the
        /// synchronizer GUID as cid.
        /// </summary>
        public Task SendSynchronousAnonymousEvent(string category, string action, string label = null, int? value = null)
        {
            return Send(PreparePostData(category.ToLowerSafe(), action.ToLowerSafe(), label.ToLowerSafe(), value), GetAnonymousCommonAnalyticsParams);
        }

        /// <summary>
        /// t, ec and ea are always present, el only for a non-empty label, and ev only when value
        /// has a value. So category "sync" and action "start" with no label or value give just
        /// t=event, ec=sync and ea=start, plus ds=azure inside an Azure web app.
        /// </summary>
        private static Dictionary<string, string> PreparePostData(string category, string action, string label = null, int? value = null)
        {
            var data = new Dictionary<string, string>
            {
                { "t", "event" },
                { "ec", category },
                { "ea", action },
            };

            if (!string.IsNullOrEmpty(label))
            {
                data.Add("el", label);
            }

            if (value != null)
            {
                data.Add("ev", value.ToString());
            }

            if (SynchronizerEnvironment.IsRunningInAzureWebApp())
            {
                data.Add("ds", "azure");
            }

            return data;
        }

        /// <summary>
        /// utt carries whole milliseconds as text, and utl is added only when the label is
        /// non-empty.
        /// </summary>
        private static Dictionary<string, string> PrepareTimingPostData(string timingCategory, string timingVar, int timingValue, string timingLabel = null)
        {
            var data = new Dictionary<string, string>
            {
                { "t", "timing" },
                { "utc", timingCategory },
                { "utv", timingVar   },
                { "utt", timingValue.ToString()},
            };

            if (!string.IsNullOrEmpty(timingLabel))
            {
                data.Add("utl", timingLabel);
            }

            if (SynchronizerEnvironment.IsRunningInAzureWebApp())
            {
                data.Add("ds", "azure");
            }

            return data;
        }

        private Dictionary<string, string> GetCommonAnalyticsParams()
        {
            return new Dictionary<string, string>
            {
                { "v", "1" },
                { "tid", "UA-XXXXXXXX-X" },
                { "cid", synchronizerGuid.ToString("D") },
            };
        }

        private async Task Send(Dictionary<string, string> data, Func<Dictionary<string, string>> commonParamsFunc)
        {
            // A client is requested on every send, and the URL is reread from configuration each
            // time because GoogleAnalyticsUrl is a computed property.
            var client = httpClientFactory.Create(ApplicationProperties.GoogleAnalyticsUrl, NullAuth.None);

            var httpContent = PreparePostDataString(data, commonParamsFunc);
            // The request URI is empty, so the target comes from the address the factory client
            // was created with; the returned response is not examined.
            await client.PostAsync(string.Empty, httpContent);
        }

        private HttpContent PreparePostDataString(Dictionary<string, string> postData, Func<Dictionary<string, string>> commonParamsFunc)
        {
            // Hit fields are enumerated first, then the common fields. Each value is URL-encoded
            // (spaces become +), while keys are not, and each pair is appended as &key=value.
            return new StringContent(
                postData.Concat(commonParamsFunc())
                    .ToDictionary(k => k.Key, v => v.Value)
                    .Aggregate("", (data, next) => data + "&" + next.Key + "=" + HttpUtility.UrlEncode(next.Value))
                    .TrimEnd('&')
            );
        }

        /// <summary>
        /// Differs from GetCommonAnalyticsParams only in cid, so these events are not tied to the
        /// synchronizer GUID.
        /// </summary>
        private Dictionary<string, string> GetAnonymousCommonAnalyticsParams()
        {
            return new Dictionary<string, string>
            {
                { "v", "1" },
                { "tid", "UA-XXXXXXXX-X" },
                { "cid",  GoodEnoughCid}
            };
        }

    }
}
