using System;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Synchronizer.Tests
{
    /// <summary>Migration to the cloud edition: settings and the Jira connection check on api/migration/*.</summary>
    [Collection("web host")]
    public class MigrationJobsTests
    {
        private readonly WebHostFixture host;

        public MigrationJobsTests(WebHostFixture host)
        {
            this.host = host;
        }

        /// <summary>A migration token as the cloud edition hands it out: a JWT naming the Jira Cloud site (the signature is not checked).</summary>
        public static string MigrationToken(string jiraCloudUrl, DateTime expires) => new JwtSecurityTokenHandler().WriteToken(
            new JwtSecurityToken("cloud", null, new[] { new Claim("jiraCloudUrl", jiraCloudUrl + "/") }, null, expires));

        private static StringContent Json(object body) => new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

        [Fact]
        public void Settings_are_saved_after_the_Jira_check_and_the_entry_in_the_cloud_service()
        {
            var api = host.SignIn().Client;
            var token = MigrationToken(host.JiraUrl, DateTime.UtcNow.AddHours(1));

            var wrongPassword = api.PostAsync("api/migration/jira-connection", Json(new { jiraEmail = "admin@example.test", jiraToken = "wrong", migrationToken = token, enableMigratedProfiles = false })).Result;
            Assert.Equal(HttpStatusCode.Unauthorized, wrongPassword.StatusCode);
            var expired = api.PostAsync("api/migration/jira-connection", Json(new { jiraEmail = "admin@example.test", jiraToken = "admin", migrationToken = MigrationToken(host.JiraUrl, DateTime.UtcNow.AddHours(-1)), enableMigratedProfiles = false })).Result;
            Assert.Equal(HttpStatusCode.Unauthorized, expired.StatusCode);
            var check = api.PostAsync("api/migration/jira-connection", Json(new { jiraEmail = "admin@example.test", jiraToken = "admin", migrationToken = token, enableMigratedProfiles = false })).Result;
            Assert.Equal(HttpStatusCode.OK, check.StatusCode);

            var saved = api.PostAsync("api/migration/settings", Json(new { jiraEmail = " admin@example.test ", jiraToken = "admin", migrationToken = token, enableMigratedProfiles = true })).Result;
            Assert.True((bool)JObject.Parse(saved.Content.ReadAsStringAsync().Result)["success"]);
            Assert.Contains(host.Cloud.Kept("entry"), e => (string)e["jiraCloudUrl"] == host.JiraUrl + "/");

            var settings = JObject.Parse(api.GetStringAsync("api/migration/settings").Result);
            Assert.Equal("admin@example.test", (string)settings["jiraEmail"]);
            Assert.True((bool)settings["jiraTokenSet"]);
            Assert.True((bool)settings["migrationTokenSet"]);
            Assert.True((bool)settings["enableMigratedProfiles"]);
        }
    }
}
