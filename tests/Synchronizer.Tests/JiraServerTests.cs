/*
 * Starts a local JiraServer.Server on a free port, builds the program's dependency resolver the
 * way the web application does, and saves sync profiles that point at that Jira server and at the
 * TFS fixture. JiraServerTests then drives the program's own Jira service, comment service,
 * attachment uploader, Jira source and JiraSink against that server. The constructor sets the
 * application path and the resolver, and Get and NewProfile depend on both. NewProfile remembers
 * each profile it saves, and Dispose deletes them through the same service before it stops the
 * servers. The first test makes several edits to one issue and then checks all of them with a
 * single read of the issue and its changelog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Services.Jira.Comments;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments.Jira;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sink;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Extensions;
using IDependencyResolver = System.Web.Http.Dependencies.IDependencyResolver;

namespace Synchronizer.Tests
{
    /// <summary>
    /// The Jira and TFS stand-ins on free loopback ports, the program's object graph as RootDependencyResolver builds
    /// it, and a profile pointing at both, stored in the test database.
    /// </summary>
    public sealed class StandInsFixture : IDisposable
    {
        /// <summary>
        /// Started in the constructor on a port from WebHostFixture.FreePort; its BaseUrl is the
        /// JiraUrl of each profile made by NewProfile.
        /// </summary>
        public readonly JiraServer.Server Jira;
        /// <summary>
        /// A field initializer creates it, so it already exists when the constructor body runs;
        /// NewProfile reads its TfsUrl.
        /// </summary>
        public readonly TfsStandInFixture Tfs = new TfsStandInFixture();
        /// <summary>
        /// The resolver returned by DatabaseFixture.Wire, cast to the Web API interface; Get and
        /// the tests resolve every service through it.
        /// </summary>
        public readonly IDependencyResolver Resolver;
        /// <summary>
        /// Holds the profiles saved by NewProfile, so Dispose can delete them.
        /// </summary>
        private readonly List<SyncProfile> profiles = new List<SyncProfile>();

        /// <summary>
        /// The application path is set before Wire is called, so anything the wiring reads from the
        /// application folder sees the database folder.
        /// </summary>
        public StandInsFixture(DatabaseFixture db)
        {
            // What the web host gives the program: the application folder (HttpRuntime.AppDomainAppPath).
            AppDomain.CurrentDomain.SetData(".appPath", db.Folder + Path.DirectorySeparatorChar);
            int port = WebHostFixture.FreePort();
            // The seed file is read from the test output folder, next to the test assembly.
            Jira = new JiraServer.Server(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "jira-seed.json"));
            Jira.Start();
            // As Global.asax does: RestClient takes its HttpClientFactory from MVC's current resolver.
            Resolver = (IDependencyResolver)DatabaseFixture.Wire();
        }

        /// <summary>
        /// Resolves the type and casts the result; IDependencyResolver returns null for a type it
        /// cannot build, and the cast passes that null on to the caller.
        /// </summary>
        public T Get<T>() => (T)Resolver.GetService(typeof(T));

        /// <summary>A profile of Jira project SW and TFS project Alpha (REST), saved as the program saves it.</summary>
        public SyncProfile NewProfile(string name, SyncProfileState state, DateTime? lastScan = null)
        {
            // Each profile gets a new Guid, so two calls with the same name store two separate
            // profiles.
            var profile = new SyncProfile(Guid.NewGuid())
            {
                Name = name,
                JiraUrl = Jira.BaseUrl,
                JiraUser = "admin",
                JiraPassword = "admin",
                JiraProject = "SW",
                JiraTfsCustomFieldId = "customfield_10108",
                TfsUrl = Tfs.TfsUrl,
                TfsCollection = "DefaultCollection",
                TfsProject = TfsStandInFixture.AlphaProjectId,
                TfsUser = "ada@example.com",
                TfsPassword = "personal-access-token",
                HostedTfs = true,
                UseTfsHistory = true,
                SyncInterval = 60,
                State = state,
            };
            // Both scan times get the same value, so a test can later tell which of the two the
            // program moved forward.
            if (lastScan.HasValue) profile.LastAttemptedScan = profile.LastSuccessfulScan = lastScan.Value;
            // The profile is stored through the program's own ISyncProfileService; it is recorded
            // for deletion only after Add returns.
            Get<ISyncProfileService>().Add(profile);
            profiles.Add(profile);
            return profile;
        }

        /// <summary>The profiles made here go with the fixture, so the other tests of the database find none of them.</summary>
        public void Dispose()
        {
            // The method group binds to the one service instance resolved here, and that instance
            // deletes each recorded profile before the servers are stopped.
            profiles.ForEach(Get<ISyncProfileService>().Delete);
            Jira.Dispose();
            Tfs.Dispose();
        }
    }

    /// <summary>
    /// The Jira stand-in (stubs/JiraServer) driven through the program's own Jira services, selectors, sources and
    /// sinks, as RootDependencyResolver creates them.
    /// </summary>
    [Collection("database")]
    public sealed class JiraServerTests : IClassFixture<StandInsFixture>
    {
        private readonly StandInsFixture standIns;

        /// <summary>
        /// xUnit passes in the one StandInsFixture instance that the tests of this class share.
        /// </summary>
        public JiraServerTests(StandInsFixture standIns)
        {
            this.standIns = standIns;
        }

        [Fact]
        public void Issue_is_edited_commented_attached_linked_found_by_jql_and_read_back_with_its_changelog()
        {
            var profile = standIns.NewProfile("Jira jobs", SyncProfileState.Disabled);
            // The Summary-contains filter becomes part of the JQL that GetAllIssuesToSyncAsync
            // builds below, which narrows the search to the seeded issue.
            profile.SynchronizationFilters.Add(new SynchronizationFilter { FieldId = "summary", FieldName = "Summary", FieldValue = "Seeded bug", Operator = FilterOperator.Contains, Type = FilterType.Jira });
            var jiraService = standIns.Get<IJiraService>();
            // Basic authentication for the profile's Jira account; JiraSink uses it, and so does
            // the attachment download at the end.
            var auth = standIns.Get<BasicAuthenticationFactory>().CreateAuthenticationForJira(profile);
            const string key = "SW-2";

            // Writes 42 into the profile's TFS custom field; the changelog assertion and
            // GetTfsWorkItemIdFromIssue below both read it back.
            jiraService.UpdateIssueCustomField(key, "42", profile);

            // The text and the suffix are passed separately, and .Result blocks until the comment
            // id arrives; the rendered body at the end shows the markup escaped and the suffix
            // added to it.
            int commentId = standIns.Get<IJiraCommentServiceProvider>().GetJiraCommentService(profile)
                .AddComment(key, "Seen <b>twice</b>", " (from #42)", profile, CancellationToken.None).Result;
            Assert.True(commentId > 0);

            string file = Path.Combine(Path.GetTempPath(), "jira-standin-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(file, "log line");
            // The uploader returns the created attachment through the out parameter, and a
            // positive Id shows the upload was accepted.
            standIns.Get<IJiraAttachmentUploader>().PostAttachmentToJira(key, file, profile, out var uploaded);
            Assert.True(uploaded.Id > 0);

            // The context is built from the profile and the cached Jira field metadata, and it is
            // disposed once the sink and the search have used it.
            using (var context = standIns.Get<ISynchronizationContextFactory>().Create(profile, jiraService.GetCachedFieldsMetadata(profile)))
            {
                // Reads SW-2 into the program's issue model, adds a link of type 10000 to SW-1,
                // and saves the model through JiraSink; the changelog check below shows that link
                // as "blocks SW-1".
                var model = standIns.Get<IJiraSourceFactory>().CreateJiraSource().GetIssueModel(key, context);
                model.IssueLinks.Add(new JiraIssueLink(0, key, "SW-1", 10000));
                new JiraSink(context.SynchronizationProfile, auth).SaveJiraIssue(model);

                // JqlQuery over the profile's filters, project and update window, as the periodic synchronization asks.
                var found = jiraService.GetAllIssuesToSyncAsync(DateTime.Now.AddMinutes(-5), context, CancellationToken.None).Result.ToList();
                // The search must return exactly SW-2, which was just updated and so falls inside
                // the five-minute window.
                Assert.Equal(new[] { key }, found.Select(i => i["key"].Value<string>()));
            }

            var issue = jiraService.GetIssue(key, profile);
            // The items of every changelog history are collected into one list, so the checks
            // below do not depend on the order in which the edits were logged.
            var changes = issue["changelog"]["histories"].SelectMany(h => h["items"]).ToList();
            Assert.Contains(changes, i => i["field"].Value<string>() == "Work Item Id" && i["toString"].Value<string>() == "42");
            Assert.Contains(changes, i => i["field"].Value<string>() == "Link" && i["toString"].Value<string>() == "This issue blocks SW-1");
            Assert.Equal("42", jiraService.GetTfsWorkItemIdFromIssue(issue, profile));
            Assert.Equal("<p>Seen &lt;b&gt;twice&lt;/b&gt; (from #42)</p>", issue["renderedFields"]["comment"]["comments"][0]["body"].Value<string>());
            // The attachment's content URL is fetched with the same credentials, which shows that
            // the uploaded text comes back unchanged.
            Assert.Equal("log line", JsonService.GetString(issue["fields"]["attachment"][0]["content"].Value<string>(), auth));
        }

        [Fact]
        public void Wrong_credentials_fail_the_connection_test_and_a_jql_with_an_unknown_field_fails_the_query_test()
        {
            var profile = standIns.NewProfile("Checks", SyncProfileState.Disabled);
            var jiraService = standIns.Get<IJiraService>();

            // ThrowsAny accepts any exception type from the connection test, including derived
            // types.
            Assert.ThrowsAny<Exception>(() => jiraService.TestConnection(profile.JiraUrl, "admin", "wrong", false));
            // An unknown field comes back as Success false and not as an exception; the valid
            // query that follows shows the connection itself works.
            Assert.False(jiraService.TestJqlAsync(profile, "'No such field' = 'x'").Result.Success);
            Assert.True(jiraService.TestJqlAsync(profile, "project = SW").Result.Success);
        }
    }
}
