/*
 * Checks the analytics consent switch on the Settings page against the running web host, using the
 * cloud records the host keeps. With consent off, a support notification adds nothing to the
 * "collect" record; with it on, a consent event arrives, batches are gzip-encoded and the next
 * notification is collected. The steps must run in order because the count taken while consent is
 * off is the baseline for the last check.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Xunit;

namespace Synchronizer.Tests
{
    /// <summary>Consent on the Settings page and what the running program then sends to the collectors' stand-in.</summary>
    [Collection("web host")]
    public class AnalyticsJobsTests
    {
        private readonly WebHostFixture host;

        public AnalyticsJobsTests(WebHostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// Blocks on Result and returns only the status, so callers can accept any code below 400.
        /// </summary>
        private HttpStatusCode SendSupportNotification(WebSession session) =>
            session.Client.PostAsync("api/profiles/notifications/support",
                new StringContent("{\"SupportType\":\"docs\",\"EventType\":\"opened\"}", Encoding.UTF8, "application/json")).Result.StatusCode;

        [Fact]
        public void Consent_given_on_the_settings_page_sends_the_batch_and_lets_support_notifications_through()
        {
            var session = host.SignIn();
            // Turning analytics off first gives a known start, whatever earlier tests in the
            // collection left behind.
            Assert.Contains("\"success\":true", session.PostText("Tfs/SetApplicationSettings", ("isAnalyticsOn", "false")));
            var hits = host.Cloud.Kept("collect").Count;
            Assert.True(SendSupportNotification(session) < HttpStatusCode.BadRequest);
            // An absence cannot be polled for, so a fixed pause gives any stray send time to show
            // up before the counts are compared.
            Thread.Sleep(1000);
            Assert.Equal(hits, host.Cloud.Kept("collect").Count);

            Assert.Contains("\"success\":true", session.PostText("Tfs/SetApplicationSettings", ("isAnalyticsOn", "true")));
            Assert.True(WebHostFixture.WaitFor(() => host.Cloud.Kept("events").Any(e => (string)e["code"] == "analytics_consent_set" && (bool)e["consent_value"])));
            // This covers every kept batch, including batches from earlier tests.
            Assert.All(host.Cloud.Kept("batches"), batch => Assert.Equal("gzip", (string)batch["contentEncoding"]));

            Assert.True(SendSupportNotification(session) < HttpStatusCode.BadRequest);
            Assert.True(WebHostFixture.WaitFor(() => host.Cloud.Kept("collect").Count > hits));
        }
    }
}
