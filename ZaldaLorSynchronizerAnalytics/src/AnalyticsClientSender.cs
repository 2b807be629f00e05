/*
 * Posts one batch of analytics events over HTTP and reports success as a boolean. The batch is
 * turned into request content by the content factory, sent with a client created for AnalyticsUri
 * without authentication, and an HTTP failure becomes false.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Analytics.Events;
using ZaldaLor.Synchronizer.Common.Http;

namespace ZaldaLor.Synchronizer.Analytics
{
    internal class AnalyticsClientSender : IAnalyticsClientSender
    {
        private const string ANALYTICS_FUNCTION = "events";

        /// <summary>
        /// Builds a new ConfigService and Uri on every access, reading the analyticsUrl setting
        /// with a built-in fallback; the same value appears in the queue and dispatcher warnings.
        /// </summary>
        public static Uri AnalyticsUri => new Uri(new Services.ConfigService().Get("analyticsUrl", "https://product-events.example/"));
        
        private readonly IHttpClientFactory httpClientFactory;
        private readonly IAnalyticsEventContentFactory analyticsEventContentFactory;

        public AnalyticsClientSender(IHttpClientFactory httpClientFactory, IAnalyticsEventContentFactory analyticsEventContentFactory)
        {
            this.httpClientFactory = httpClientFactory;
            this.analyticsEventContentFactory = analyticsEventContentFactory;
        }

        public async Task<bool> TrySendAnalyticsToTankAsync(IReadOnlyCollection<AnalyticsEvent> analyticsEventBatch, CancellationToken cancellationToken)
        {
            try
            {
                var client = httpClientFactory.Create(AnalyticsUri, NullAuth.None);
                using (var content = analyticsEventContentFactory.Create(analyticsEventBatch))
                {
                    var response = await client.PostAsync(ANALYTICS_FUNCTION, content, cancellationToken);
                    // A non-success status throws HttpRequestException here, which the catch below
                    // turns into false; other exceptions such as cancellation propagate to the
                    // caller, where the dispatcher catches them.
                    response.EnsureSuccessStatusCode();
                }
            }
            catch (HttpRequestException)
            {
                return false;
            }
            return true;
        }
    }
}
