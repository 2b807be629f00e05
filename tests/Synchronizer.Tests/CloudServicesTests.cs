using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;
using ZaldaLor.Synchronizer.Analytics;
using ZaldaLor.Synchronizer.Analytics.Enums;
using ZaldaLor.Synchronizer.Analytics.Models;
using ZaldaLor.Synchronizer.Services;
using SyncDirection = ZaldaLor.Synchronizer.Analytics.Enums.SyncDirection;

namespace Synchronizer.Tests
{
    /// <summary>
    /// The analytics dispatcher as the program joins it (AnalyticsModule.GetAnalyticsInstances), sending to the cloud
    /// services stand-in (stubs/CloudServices) on a free loopback port. The collector address is the appSetting
    /// "analyticsUrl"; the test host's configuration cannot change while it runs, so the program's code runs in a
    /// second AppDomain whose configuration file is the test host's plus that setting.
    /// </summary>
    public sealed class CloudServicesTests : IDisposable
    {
        private readonly CloudServices.Server server;
        private readonly AppDomain domain;
        private readonly string configFile = Path.GetTempFileName();
        private readonly Program program;

        public CloudServicesTests()
        {
            int port = WebHostFixture.FreePort();
            server = new CloudServices.Server(port);
            server.Start();

            string hostConfig = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            var config = File.Exists(hostConfig) ? XDocument.Load(hostConfig) : new XDocument(new XElement("configuration"));
            var appSettings = config.Root.Element("appSettings");
            if (appSettings == null)
                config.Root.AddFirst(appSettings = new XElement("appSettings"));
            appSettings.Add(new XElement("add", new XAttribute("key", "analyticsUrl"), new XAttribute("value", server.BaseUrl + "/")));
            config.Save(configFile);

            domain = AppDomain.CreateDomain("program", null, new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = configFile
            });
            program = (Program)domain.CreateInstanceAndUnwrap(typeof(Program).Assembly.FullName, typeof(Program).FullName);
            if (program.CollectorAddress != server.BaseUrl + "/")
                throw new InvalidOperationException("The collector address is not the stand-in's: " + program.CollectorAddress);
        }

        public void Dispose()
        {
            program.StopWorker();
            // The domain is not unloaded: Mono's AppDomain.Unload can crash the test host while the program's threads run there.
            File.Delete(configFile);
            server.Dispose();
        }

        /// <summary>
        /// The program's analytics inside the second AppDomain: the consent switch (ApplicationSettingsService's
        /// IsAnalyticsOn), the Settings page's consent change and the dispatcher worker.
        /// </summary>
        public sealed class Program : MarshalByRefObject, IAnalyticsOnSource
        {
            private readonly IAnalytics analytics;
            private readonly ZaldaLor.Synchronizer.Common.Workers.IWorker worker;
            private readonly CancellationTokenSource stop = new CancellationTokenSource();
            private Task running = Task.CompletedTask;

            public Program()
            {
                var instance = new InstanceInfoProvider(() => new InstanceInfo(Guid.Parse("6f1c2a4e-9d3b-4c57-8a20-3b5e7d9f1a42"), "11.1.1"));
                (analytics, worker) = AnalyticsModule.GetAnalyticsInstances(instance, this);
            }

            public bool IsAnalyticsOn { get; set; }

            public string CollectorAddress => AnalyticsClientSender.AnalyticsUri.ToString();

            public void SynchronizationStarted(int session) =>
                analytics.SynchronizationStarted(session, SyncMode.Periodic, SyncDirection.JiraToAzure, "SEN-1", new ProfileAnalyticsInfo("8.20", "2019"));

            /// <summary>As TfsController.SetApplicationSettings does it (the flush awaited here instead of started).</summary>
            public void SetConsentOnSettingsPage(bool isAnalyticsOn)
            {
                analytics.AnalyticsConsentChange(isAnalyticsOn);
                analytics.Flush(CancellationToken.None, true).Wait();
                IsAnalyticsOn = isAnalyticsOn;
            }

            public void Flush() => analytics.Flush(CancellationToken.None).Wait();

            public void StartWorker() => running = Task.Run(() => worker.Run(stop.Token));

            public void StopWorker()
            {
                stop.Cancel();
                try
                {
                    running.Wait(TimeSpan.FromSeconds(10));
                }
                catch (AggregateException)
                {
                    // cancelled while waiting
                }
            }
        }

        [Fact]
        public void Events_reach_the_collector_compressed_only_while_consent_is_given()
        {
            program.SynchronizationStarted(1);
            program.Flush();
            program.SetConsentOnSettingsPage(true);
            program.SynchronizationStarted(2);
            program.Flush();
            program.SetConsentOnSettingsPage(false);
            program.SynchronizationStarted(3);
            program.Flush();

            var events = server.Kept("events");
            Assert.Equal(new[] { "analytics_consent_set", "item_sync_started", "analytics_consent_set" }, events.Select(e => (string)e["code"]));
            Assert.Equal(new[] { "true", null, "false" }, events.Select(e => (string)e["consent_value"]));
            Assert.Equal(2, (int)events[1]["sync_session_id"]);
            Assert.All(events, e => Assert.Equal("6f1c2a4e-9d3b-4c57-8a20-3b5e7d9f1a42", (string)e["synchronizer_id"]));
            Assert.All(server.Kept("batches"), b => Assert.Equal("gzip", (string)b["contentEncoding"]));
        }

        [Fact]
        public void The_worker_sends_a_batch_on_its_own_once_enough_events_are_queued()
        {
            program.IsAnalyticsOn = true;
            for (int session = 1; session <= 50; session++)
                program.SynchronizationStarted(session);
            program.StartWorker();

            var deadline = DateTime.UtcNow.AddSeconds(40);
            while (server.Kept("events").Count < 50 && DateTime.UtcNow < deadline)
                Thread.Sleep(100);

            Assert.Equal(new[] { 50 }, server.Kept("batches").Select(b => (int)b["count"]));
            Assert.Equal(Enumerable.Range(1, 50), server.Kept("events").Select(e => (int)e["sync_session_id"]));
        }
    }
}
