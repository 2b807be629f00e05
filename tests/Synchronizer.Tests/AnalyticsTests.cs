/*
 * Unit tests of the analytics pipeline, wired as the module wires it but with a recording sender,
 * a delay that cancels after its first wait, a settable clock and a consent flag read through a
 * function feature manager. Each test queues SynchronizationStarted events and then calls Flush
 * directly or runs the dispatcher loop for one pass. The recorded batches and waits show the queue
 * limit, the batch size, the send threshold, partial sends after the wait time and the back-off
 * after a failure. A last test unpacks the gzip JSON content built for a batch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reactive.PlatformServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using ZaldaLor.Synchronizer.Analytics;
using ZaldaLor.Synchronizer.Analytics.Enums;
using ZaldaLor.Synchronizer.Analytics.Events;
using ZaldaLor.Synchronizer.Analytics.Models;
using ZaldaLor.Synchronizer.Common;
using ZaldaLor.Synchronizer.Common.Feature;

namespace Synchronizer.Tests
{
    public class AnalyticsTests
    {
        internal class TestClock : ISystemClock
        {
            /// <summary>
            /// A fixed start that tests move forward by hand, so the timing checks do not depend on
            /// the real clock.
            /// </summary>
            public DateTimeOffset UtcNow { get; set; } = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        }

        private class RecordingSender : IAnalyticsClientSender
        {
            public readonly List<IReadOnlyCollection<AnalyticsEvent>> Batches = new List<IReadOnlyCollection<AnalyticsEvent>>();
            /// <summary>
            /// This result is returned for every batch, so setting it to false makes each send
            /// attempt count as failed.
            /// </summary>
            public bool Succeeds = true;

            public Task<bool> TrySendAnalyticsToTankAsync(IReadOnlyCollection<AnalyticsEvent> batch, CancellationToken cancellationToken)
            {
                // The batch is recorded before the result is returned, so failed attempts are
                // counted too.
                Batches.Add(batch);
                return Task.FromResult(Succeeds);
            }
        }

        /// <summary>Records each wait and stops the worker loop after it.</summary>
        private class StoppingDelay : IDelay
        {
            public readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
            public readonly List<TimeSpan> Waits = new List<TimeSpan>();

            public Task Delay(TimeSpan waitFor, CancellationToken cancellationToken)
            {
                // Cancelling the token that RunOnce passes to Run ends the loop after its first
                // wait, and the completed task means no real time passes.
                Waits.Add(waitFor);
                Cancellation.Cancel();
                return Task.CompletedTask;
            }
        }

        private class FixedInstance : IInstanceInfoProvider
        {
            /// <summary>
            /// A fixed identity makes the serialized synchronizer_id and version predictable.
            /// </summary>
            public InstanceInfo GetInstanceInfo() => new InstanceInfo(Guid.Parse("11111111-2222-3333-4444-555555555555"), "9.1");
        }

        /// <summary>
        /// The assertions show how the time spans are used: a 1 hour wait after a failed send, a 30
        /// second wait between checks, and 30 minutes of waiting before a partial batch goes out.
        /// Up to 5 events are queued, 3 are taken per batch, and 2 are needed to send early.
        /// </summary>
        private static readonly AnalyticsEventDispatcherSettings Settings =
            new AnalyticsEventDispatcherSettings(maxBatchSize: 3, maxQueueSize: 5, queueSizeAlertThreshold: 1,
                TimeSpan.FromHours(1), TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(30), sendBatchThreshold: 2);

        /// <summary>
        /// The lambda reads this field on each check, so a test can change consent between steps.
        /// </summary>
        private bool consent;
        private readonly TestClock clock = new TestClock();
        private readonly RecordingSender sender = new RecordingSender();
        private readonly StoppingDelay delay = new StoppingDelay();
        private readonly AnalyticsEventDispatcher dispatcher;
        private readonly IAnalytics analytics;

        public AnalyticsTests()
        {
            // Joined as AnalyticsModule.GetAnalyticsInstances joins it, with the sender and delay replaced.
            var featureManager = new FunctionFeatureManager(() => consent);
            // The same feature manager gates the dispatcher and, through its Token, the Analytics
            // front.
            dispatcher = new AnalyticsEventDispatcher(sender, delay, Settings, clock, featureManager, new AnalyticsBatchService(Settings));
            analytics = new Analytics(new AnalyticsEventFactory(new FixedInstance(), clock), dispatcher,
                new PerformanceDispatcher(), featureManager.Token, FeatureToken.AlwaysDisabled);
        }

        /// <summary>
        /// The session id is the only thing that differs between events, so later assertions can
        /// check their order.
        /// </summary>
        private void StartSync(int session) =>
            analytics.SynchronizationStarted(session, SyncMode.Periodic, SyncDirection.JiraToAzure, "lic", new ProfileAnalyticsInfo("8.0", "2019"));

        private Task RunOnce() => dispatcher.Run(delay.Cancellation.Token);

        [Fact]
        public async Task Events_are_neither_queued_nor_sent_without_consent()
        {
            StartSync(1);
            StartSync(2);
            // Without consent, one pass sends nothing and waits only the normal 30 seconds.
            await RunOnce();

            Assert.Empty(sender.Batches);
            Assert.Equal(new[] { TimeSpan.FromSeconds(30) }, delay.Waits);
            // Turning consent on afterwards still flushes nothing, which shows that events raised
            // without consent were never queued.
            consent = true;
            await dispatcher.Flush(CancellationToken.None);
            Assert.Empty(sender.Batches);
        }

        [Fact]
        public async Task With_consent_a_full_queue_is_sent_in_batches_of_the_maximum_size()
        {
            consent = true;
            // Seven events against a queue limit of 5: the last two are not kept.
            for (var session = 1; session <= 7; session++)
            {
                StartSync(session);
            }

            // The queue keeps 5 of 7; the first batch takes 3 in order, the rest wait.
            await dispatcher.Flush(CancellationToken.None);
            await dispatcher.Flush(CancellationToken.None);
            await dispatcher.Flush(CancellationToken.None);

            // Two batches, 3 then 2, so the third Flush on an empty queue sends nothing, and
            // sessions 6 and 7 never appear.
            Assert.Equal(new[] { 3, 2 }, sender.Batches.Select(b => b.Count));
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, sender.Batches.SelectMany(b => b).Cast<SynchronizationEvent>().Select(e => e.SyncSessionId));
        }

        [Fact]
        public async Task Worker_sends_once_the_threshold_is_reached_and_backs_off_after_a_failure()
        {
            consent = true;
            // Five events meet the threshold of 2, but every send reports failure.
            sender.Succeeds = false;
            for (var session = 1; session <= 5; session++)
            {
                StartSync(session);
            }

            await RunOnce();

            Assert.Single(sender.Batches);
            // A single attempt is followed by the 1 hour back-off instead of the 30 second wait.
            Assert.Equal(new[] { TimeSpan.FromHours(1) }, delay.Waits);
        }

        [Fact]
        public async Task Worker_sends_a_partial_batch_when_the_wait_time_has_passed()
        {
            consent = true;
            StartSync(1);
            // One event is below the threshold of 2, but 31 minutes exceeds the 30 minute wait, so
            // the pass sends it anyway.
            clock.UtcNow = clock.UtcNow.AddMinutes(31);

            await RunOnce();

            Assert.Single(sender.Batches);
            // After a successful send, the pass waits the normal 30 seconds.
            Assert.Equal(new[] { TimeSpan.FromSeconds(30) }, delay.Waits);
        }

        [Fact]
        public async Task Batch_is_serialized_as_gzip_compressed_json()
        {
            // The batch service is used on its own, with no dispatcher and no consent check.
            var batch = new AnalyticsBatchService(Settings);
            var factory = new AnalyticsEventFactory(new FixedInstance(), clock);
            batch.AddToQueue(factory.CreateSynchronizationStartedEvent(4, SyncMode.Initial, SyncDirection.AzureToJira, "lic", new ProfileAnalyticsInfo("8.0", "2019")));
            batch.AddToQueue(factory.CreateRestApiCallFinishEvent("GET", "api/profiles", "404"));

            var content = new AnalyticsEventCompressedContentFactory(new AnalyticsEventSerializer()).Create(batch.PrepareBatchOfEvents());

            Assert.Equal("gzip", content.Headers.ContentEncoding.Single());
            Assert.Equal("application/json", content.Headers.ContentType.MediaType);
            string json;
            // Decompressing by hand shows that the body really is gzip and not only labelled that
            // way.
            using (var gzip = new GZipStream(new MemoryStream(await content.ReadAsByteArrayAsync()), CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip))
            {
                json = reader.ReadToEnd();
            }
            var events = JArray.Parse(json);
            Assert.Equal(2, events.Count);
            // Field names come out in snake_case and enum values in lower case, as in "initial".
            Assert.Equal("11111111-2222-3333-4444-555555555555", (string)events[0]["synchronizer_id"]);
            Assert.Equal("initial", (string)events[0]["mode"]);
            Assert.Equal(4, (int)events[0]["sync_session_id"]);
            Assert.Equal("rest_api_call_finished", (string)events[1]["code"]);
            Assert.Equal("404", (string)events[1]["response_code"]);
        }
    }
}
