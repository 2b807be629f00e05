/*
 * Checks that the licence check blocks synchronization in two places: the background
 * SynchronizationWorker with an enabled profile, and the TfsController's initial sync page. The
 * worker test attaches a log4net MemoryAppender to the root of the program's repository, polls it
 * until the worker logs its warning, and then restores the repository. SignedInContext gives the
 * controller a session that holds only the administrator flag, plus an items dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Xunit;
using ZaldaLor.Synchronizer.Common.Workers;
using ZaldaLor.Synchronizer.Controllers;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Services.Workers;

namespace Synchronizer.Tests
{
    /// <summary>
    /// The licence gate in front of the synchronization, with a profile pointing at the Jira and TFS stand-ins
    /// (the Jira stand-in's add-on never allows the synchronizer).
    /// </summary>
    [Collection("database")]
    public sealed class LicenceGateTests : IClassFixture<StandInsFixture>
    {
        private readonly StandInsFixture standIns;

        public LicenceGateTests(StandInsFixture standIns)
        {
            this.standIns = standIns;
        }

        [Fact]
        public void Synchronization_worker_reaches_the_licence_check_and_skips_the_profile_with_its_warning()
        {
            // An hour in the past, so the profile looks overdue to the worker.
            var lastAttempt = DateTime.Now.AddHours(-1);
            var profile = standIns.NewProfile("Gate", SyncProfileState.Enabled, lastAttempt);
            // Single fails the test if the registered IWorker services contain no
            // SynchronizationWorker or more than one.
            var worker = standIns.Resolver.GetServices(typeof(IWorker)).OfType<SynchronizationWorker>().Single();
            // The loop below compares rendered messages for exact equality, so any change in this
            // wording fails the test.
            string warning = "Synchronizing with Jira server " + profile.JiraUrl + " not allowed - invalid license or expired plugin version";

            var log = (Hierarchy)LogManager.GetRepository(typeof(SynchronizationWorker).Assembly);
            var appender = new MemoryAppender { Threshold = Level.Warn };
            // Configured is forced to true because a log4net hierarchy that is not configured
            // drops all events; the finally block restores the earlier value.
            bool wasConfigured = log.Configured;
            log.Root.AddAppender(appender);
            log.Configured = true;
            var cancellation = new CancellationTokenSource();
            try
            {
                // Run returns the worker's task; the repository is polled every 50 ms for up to 20
                // seconds, until the warning shows up.
                var run = worker.Run(cancellation.Token);
                var until = DateTime.Now.AddSeconds(20);
                while (DateTime.Now < until && !appender.GetEvents().Any(e => e.RenderedMessage == warning))
                    Thread.Sleep(50);
                cancellation.Cancel();
                // An AggregateException from a cancelled or faulted task is swallowed, so the
                // assertions below report the outcome.
                try { run.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
            }
            finally
            {
                log.Root.RemoveAppender(appender);
                log.Configured = wasConfigured;
            }

            Assert.Contains(appender.GetEvents(), e => e.Level == Level.Warn && e.RenderedMessage == warning);
            var stored = standIns.Get<ISyncProfileService>().Get(profile.Guid);
            // The attempted scan moved from an hour ago to about now, which is more than 30
            // minutes later, while the successful scan stayed an hour back, so the profile was
            // tried but skipped.
            Assert.True(stored.LastAttemptedScan > lastAttempt.AddMinutes(30));
            Assert.True(stored.LastSuccessfulScan < lastAttempt.AddMinutes(30));
        }

        [Fact]
        public void Initial_sync_page_reports_the_licence_invalid()
        {
            var profile = standIns.NewProfile("Initial gate", SyncProfileState.Disabled);
            // The controller comes from a new dependency scope, and its context carries the
            // signed-in session.
            var controller = (TfsController)standIns.Resolver.BeginScope().GetService(typeof(TfsController));
            controller.ControllerContext = new ControllerContext(new SignedInContext(), new RouteData(), controller);

            var model = (InitialSyncModel)((ViewResult)controller.InitialSync(profile.Guid.ToString())).Model;

            Assert.Equal(profile.Guid, model.Profile.Guid);
            Assert.False(model.License.IsLicenseValid);
            Assert.Equal(LicenseError.Invalid, model.License.Error);
        }

        /// <summary>A request of the signed-in administrator, as the sign-in leaves it in the session.</summary>
        private sealed class SignedInContext : HttpContextBase
        {
            private readonly AdminSession session = new AdminSession();
            /// <summary>
            /// A fresh Hashtable for each context, so code that stores per-request data can write
            /// to it.
            /// </summary>
            private readonly IDictionary items = new Hashtable();
            public override HttpSessionStateBase Session => session;
            public override IDictionary Items => items;

            private sealed class AdminSession : HttpSessionStateBase
            {
                /// <summary>
                /// The key from AccountController is set to true; the indexer returns null for any
                /// other key, just as a missing session value would.
                /// </summary>
                private readonly Dictionary<string, object> values = new Dictionary<string, object> { [ZaldaLor.Synchronizer.Controllers.AccountController.Tfs4JirasyncIsadmin] = true };
                public override object this[string name] { get => values.TryGetValue(name, out var v) ? v : null; set => values[name] = value; }
            }
        }
    }
}
