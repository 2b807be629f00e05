using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using ZaldaLor.Synchronizer.Services;

namespace Synchronizer.Tests
{
    /// <summary>Check-in scanning: configuration, the TFS repository actions and the endpoints the Jira add-on calls.</summary>
    [Collection("web host")]
    public class CheckinsJobsTests
    {
        private readonly WebHostFixture host;

        public CheckinsJobsTests(WebHostFixture host)
        {
            this.host = host;
        }

        private (string Name, string Value)[] Repository(string jiraUrl, params (string Name, string Value)[] more) => new[]
        {
            ("tfsurl", host.Tfs.TfsUrl), ("tfsuser", "ada"), ("tfspassword", "secret"), ("tfsdomain", ""), ("tfsfolder", "$/"),
            ("tfscoll", "DefaultCollection"), ("tfsproject", "Alpha"), ("git", "false"), ("tfsstartrev", "4"), ("tfsscansize", "100"),
            ("tfsmaxfiles", "100"), ("tfshosted", "false")
        }.Concat(more).ToArray();

        /// <summary>The add-on's side of the exchange: the request encrypted with the key of the shared password.</summary>
        private static string Encrypt(string password, string plaintext)
        {
            var crypto = new CryptoService();
            var encoded = crypto.Encode(crypto.GenerateKey(password, 16), plaintext);
            return JsonConvert.SerializeObject(new { ciphertext = encoded.Ciphertext, iv = encoded.Iv });
        }

        private static string Decrypt(string password, string response)
        {
            var crypto = new CryptoService();
            var answer = JObject.Parse(response);
            return crypto.Decode(crypto.GenerateKey(password, 16), new Encoded { Ciphertext = (string)answer["Ciphertext"], Iv = (string)answer["Iv"] });
        }

        [Fact]
        public void Configuration_repository_and_the_add_on_endpoints()
        {
            var session = host.SignIn();
            var jiraUrl = "http://jira.checkins.test";
            var added = JObject.Parse(session.PostText("Checkins/AddNewConfig", ("jiraurl", jiraUrl + "/"), ("password", "shared"), ("copySyncProfileMode", "None")));
            Assert.True((bool)added["success"], added.ToString());
            var guid = (string)added["guid"];
            Assert.False((bool)JObject.Parse(session.PostText("Checkins/AddNewConfig", ("jiraurl", jiraUrl), ("password", "x")))["success"]);

            var test = JObject.Parse(new WebSession(host.BaseUrl).PostText("Checkins/TestNewTfsProfile", Repository(jiraUrl)));
            Assert.True((bool)test["success"], test.ToString());
            Assert.Equal(4, (int)test["info"]["max"]);

            var repo = JObject.Parse(session.PostText("Checkins/AddNewTfsProfile", Repository(jiraUrl, ("guid", guid))));
            Assert.True((bool)repo["success"], repo.ToString());
            var repositories = JObject.Parse(session.PostText("Checkins/GetRepositoriesAuthorized", ("jiraurl", jiraUrl)));
            var repoGuid = (string)repositories["data"].Single()["guid"];
            Assert.Contains("Checkins/Index/" + guid, session.Get("Checkins/Config?jiraUrl=" + WebUtility.UrlEncode(jiraUrl)).Headers.Location.OriginalString);
            Assert.Contains(host.Tfs.TfsUrl, session.GetText("Checkins/Index/" + guid));
            Assert.Contains(jiraUrl, session.GetText("Checkins/Index"));
            var existing = JObject.Parse(session.PostText("Checkins/TestExistingTfsProfile", ("guid", guid), ("repoGuid", repoGuid)));
            Assert.Equal(4, (int)existing["info"]["max"]);

            // The add-on: a connection test, a rescan of changeset 2 (it names ALPHA-7; ALPHA-70 is no hit), then the changesets of ALPHA-7.
            var echo = session.PostText("Checkins/TestConnection", ("jira", jiraUrl), ("data", Encrypt("shared", "hello")));
            Assert.Equal(1, (int)JObject.Parse(Decrypt("shared", echo))["repoCount"]);
            var rescan = session.PostText("Checkins/Rescan", ("jira", jiraUrl), ("data", Encrypt("shared", JsonConvert.SerializeObject(new { repoGuid, changeset = "2" }))));
            Assert.True((bool)JObject.Parse(Decrypt("shared", rescan))["success"]);
            var changesets = JObject.Parse(Decrypt("shared", session.PostText("Checkins/GetIssueChangesets", ("jira", jiraUrl), ("data", Encrypt("shared", "ALPHA-7")))));
            var changeset = changesets["Data"].Single();
            Assert.Equal("2", (string)changeset["ChangesetId"]);
            Assert.Equal(2, (int)changeset["Changes"]["Count"]);
            Assert.Empty(JObject.Parse(Decrypt("shared", session.PostText("Checkins/GetIssueChangesets", ("jira", jiraUrl), ("data", Encrypt("shared", "ALPHA-70")))))["Data"]);

            var wrong = session.Post("Checkins/GetIssueChangesets", ("jira", jiraUrl), ("data", Encrypt("guessed", "ALPHA-7")));
            Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
            Assert.DoesNotContain("start-up crash", wrong.Content.ReadAsStringAsync().Result);

            var authorized = JObject.Parse(session.PostText("Checkins/GetIssueChangesetsAuthorized", ("jiraurl", jiraUrl), ("issues", "ALPHA-7")));
            Assert.Equal("ALPHA-7 fix the start-up crash", (string)authorized["data"]["Data"].Single()["Comment"]);
            var issues = JObject.Parse(session.PostText("Checkins/GetChangesetIssuesAuthorized", ("jiraurl", jiraUrl), ("repoguid", repoGuid), ("changeset", "2")));
            Assert.Contains("ALPHA-7", issues["data"].Select(i => (string)i));

            Assert.True((bool)JObject.Parse(session.PostText("Checkins/EnableDisableTfsProfile", ("guid", guid), ("repoGuid", repoGuid), ("enabled", "false")))["success"]);
            Assert.True((bool)JObject.Parse(session.PostText("Checkins/UpdateTfsProfile", Repository(jiraUrl, ("guid", guid), ("repoGuid", repoGuid))))["success"]);
            Assert.True((bool)JObject.Parse(session.PostText("Checkins/ClearTfsProfile", ("guid", guid), ("repoGuid", repoGuid)))["success"]);
            Assert.Empty(JObject.Parse(session.PostText("Checkins/GetIssueChangesetsAuthorized", ("jiraurl", jiraUrl), ("issues", "ALPHA-7")))["data"]["Data"]);
            Assert.True((bool)JObject.Parse(session.PostText("Checkins/DeleteTfsProfile", ("guid", guid), ("repoGuid", repoGuid)))["success"]);
            Assert.True((bool)JObject.Parse(session.PostText("Checkins/UpdateConfig", ("guid", guid), ("jiraurl", jiraUrl), ("password", "")))["success"]);
            Assert.True((bool)JObject.Parse(session.PostText("Checkins/DeleteConfig", ("guid", guid)))["success"]);
            Assert.DoesNotContain(jiraUrl, session.GetText("Checkins/Index"));
        }

        [Fact]
        public void Collections_projects_and_git_repositories_of_a_server()
        {
            var session = host.SignIn();
            var server = new[] { ("tfsurl", host.Tfs.TfsUrl), ("tfshosted", "false"), ("username", "ada"), ("password", "secret"), ("tfsdomain", "") };
            var collections = JObject.Parse(session.PostText("Checkins/FetchProjectCollections", server));
            Assert.Equal("DefaultCollection", (string)collections["list"].Single()["Value"]);
            var projects = JObject.Parse(session.PostText("Checkins/FetchProjectNames", server.Concat(new[] { ("collectionName", "DefaultCollection") }).ToArray()));
            Assert.Equal(new[] { "", "Alpha", "Beta" }, projects["list"].Select(p => (string)p["Value"]));
            var repositories = JObject.Parse(session.PostText("Checkins/FetchGitRepositories", server.Concat(new[] { ("collection", "DefaultCollection") }).ToArray()));
            Assert.Equal("alpha-service", (string)repositories["list"].Single()["Name"]);
        }
    }
}
