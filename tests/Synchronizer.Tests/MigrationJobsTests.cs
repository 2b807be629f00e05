using System;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Synchronizer.Tests
{
    /// <summary>Migration to the cloud edition: settings and the Jira connection check on api/migration/*.</summary>
    [Collection("web host")]
    public class MigrationJobsTests
    {
        /// <summary>
        /// xUnit injects the fixture of the "web host" collection, which is shared by every test
        /// class in that collection.
        /// </summary>
        private readonly WebHostFixture host;

        public MigrationJobsTests(WebHostFixture host)
        {
            this.host = host;
        }

        /// <summary>A migration token as the cloud edition hands it out: a JWT naming the Jira Cloud site (the signature is not checked).</summary>
        public static string MigrationToken(string jiraCloudUrl, DateTime expires) => new JwtSecurityTokenHandler().WriteToken(
            new JwtSecurityToken("cloud", null, new[] { new Claim("jiraCloudUrl", jiraCloudUrl + "/") }, null, expires));

        /// <summary>
        /// Serializes any object, anonymous ones included, with Newtonsoft as a UTF-8
        /// application/json body.
        /// </summary>
        private static StringContent Json(object body) => new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

        [Fact]
        public void Settings_are_saved_after_the_Jira_check_and_the_entry_in_the_cloud_service()
        {
            var session = host.SignIn();
            Assert.Contains("Migration to the cloud edition", session.GetText("Migration/Index"));
            var api = session.Client;
            // Expires an hour from now, so only the deliberately expired token below is stale.
            var token = MigrationToken(host.JiraUrl, DateTime.UtcNow.AddHours(1));
            Assert.False((bool)JObject.Parse(api.GetStringAsync("api/migration/settings").Result)["jiraTokenSet"]);

            // A wrong Jira token alone is enough to get 401.
            var wrongPassword = api.PostAsync("api/migration/jira-connection", Json(new { jiraEmail = "admin@example.test", jiraToken = "wrong", migrationToken = token, enableMigratedProfiles = false })).Result;
            Assert.Equal(HttpStatusCode.Unauthorized, wrongPassword.StatusCode);
            // The Jira credentials are right but the migration token expired an hour ago, and this
            // is also answered with 401.
            var expired = api.PostAsync("api/migration/jira-connection", Json(new { jiraEmail = "admin@example.test", jiraToken = "admin", migrationToken = MigrationToken(host.JiraUrl, DateTime.UtcNow.AddHours(-1)), enableMigratedProfiles = false })).Result;
            Assert.Equal(HttpStatusCode.Unauthorized, expired.StatusCode);
            var check = api.PostAsync("api/migration/jira-connection", Json(new { jiraEmail = "admin@example.test", jiraToken = "admin", migrationToken = token, enableMigratedProfiles = false })).Result;
            Assert.Equal(HttpStatusCode.OK, check.StatusCode);

            // The email is sent with surrounding spaces; the settings read back later show it
            // trimmed.
            var saved = api.PostAsync("api/migration/settings", Json(new { jiraEmail = " admin@example.test ", jiraToken = "admin", migrationToken = token, enableMigratedProfiles = true })).Result;
            Assert.True((bool)JObject.Parse(saved.Content.ReadAsStringAsync().Result)["success"]);
            Assert.Contains(host.Cloud.Kept("entry"), e => (string)e["jiraCloudUrl"] == host.JiraUrl + "/");

            // The settings report jiraTokenSet and migrationTokenSet as flags rather than the
            // token values.
            var settings = JObject.Parse(api.GetStringAsync("api/migration/settings").Result);
            Assert.Equal("admin@example.test", (string)settings["jiraEmail"]);
            Assert.True((bool)settings["jiraTokenSet"]);
            Assert.True((bool)settings["migrationTokenSet"]);
            Assert.True((bool)settings["enableMigratedProfiles"]);
        }
    }

    /// <summary>OnDemandProbingWorker against the cloud migration service stand-in, one command kind per pass.</summary>
    [Collection("database")]
    public sealed class OnDemandProbingJobTests : IDisposable
    {
        private readonly CloudServices.Server cloud;
        private readonly JiraServer.Server jira;
        private readonly TfsStandInFixture tfs = new TfsStandInFixture();

        public OnDemandProbingJobTests()
        {
            // On the address App.config gives the program, as Web.config does.
            cloud = new CloudServices.Server(new Uri(ZaldaLor.Synchronizer.BuildInfo.OnDemandDeploymentUrl).Port);
            cloud.Start();
            // Jira gets any free port, since its URL travels only through the profile and the
            // token.
            var jiraPort = WebHostFixture.FreePort();
            jira = new JiraServer.Server(jiraPort, System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "jira-seed.json"));
            jira.Start();
            JiraUrl = "http://127.0.0.1:" + jiraPort;
        }

        private string JiraUrl { get; }

        public void Dispose()
        {
            cloud.Dispose();
            jira.Dispose();
            tfs.Dispose();
        }

        [Fact]
        public void Worker_answers_echo_sends_the_profiles_and_creates_the_migrated_ones()
        {
            var resolver = InProcessProgram.CreateResolver();
            Assert.Equal(cloud.BaseUrl, ZaldaLor.Synchronizer.BuildInfo.OnDemandDeploymentUrl);

            var profiles = InProcessProgram.Get<ZaldaLor.Synchronizer.Services.ISyncProfileService>(resolver);
            // A unique name lets the test find this profile among profiles that other tests left
            // in the shared database.
            var name = "Migrating " + Guid.NewGuid().ToString("N");
            var profile = new ZaldaLor.Synchronizer.Domain.Entity.SyncProfile(Guid.NewGuid())
            {
                Name = name, State = ZaldaLor.Synchronizer.Domain.Entity.SyncProfileState.Enabled, SyncInterval = 60,
                JiraUrl = JiraUrl, JiraUser = "admin", JiraPassword = "admin", JiraProject = "SW",
                TfsUrl = tfs.TfsUrl, TfsUser = "ada", TfsPassword = "secret", TfsDomain = "", TfsCollection = "5f0c8a43-2d8e-4b57-9d1c-3a4e6f7b8c90", TfsProject = TfsStandInFixture.AlphaProjectId
            };
            profiles.Add(profile);
            profiles.AddDefaultMappings(profile, CancellationToken.None);
            InProcessProgram.Get<ZaldaLor.Synchronizer.Tfs4jira2.Services.IMigrationService>(resolver).SaveMigrationSettings(new ZaldaLor.Synchronizer.Tfs4jira2.Models.Migration.MigrationSettings
            {
                JiraEmail = "admin@example.test", JiraToken = "admin", MigrationToken = MigrationJobsTests.MigrationToken(JiraUrl, DateTime.UtcNow.AddHours(1)), EnableMigratedProfiles = true
            });

            var migrationId = Guid.NewGuid().ToString("N");
            cloud.Queue("ECHO", migrationId);
            // RunWorkerUntil runs the worker until the condition holds. ECHO must be answered with
            // the same migrationId.
            InProcessProgram.RunWorkerUntil<ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration.OnDemandProbingWorker>(resolver, () => cloud.Kept("echo").Count > 0);
            Assert.Equal(migrationId, (string)cloud.Kept("echo").Single()["migrationId"]);

            cloud.Queue("SEND_ALL_PROFILES", migrationId);
            // The profiles reply must include the profile added above, found by its name.
            InProcessProgram.RunWorkerUntil<ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration.OnDemandProbingWorker>(resolver, () => cloud.Kept("profiles").Count > 0);
            var sent = cloud.Kept("profiles").Single()["profiles"].Single(p => (string)p["name"] == name);

            cloud.Queue("GET_MIGRATED_PROFILES", migrationId);
            // The wait also ends on an error reply, so a failure is reported by the assertion
            // below. Otherwise it would have to wait for the run to stop.
            InProcessProgram.RunWorkerUntil<ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration.OnDemandProbingWorker>(resolver, () => cloud.Kept("acknowledge").Count > 0 || cloud.Kept("error").Count > 0);
            Assert.Empty(cloud.Kept("error"));
            // The acknowledgement's text is the assertion message, so a failing run shows what the
            // worker sent.
            Assert.True((bool)cloud.Kept("acknowledge").Single()["success"], cloud.Kept("acknowledge").Single().ToString());
            var all = profiles.GetAll(CancellationToken.None);
            // The migrated profile is a new one flagged OnDemandJira, with a Guid different from
            // the source profile's.
            Assert.Contains(all, p => p.OnDemandJira && p.Guid != profile.Guid);
        }
    }
}
