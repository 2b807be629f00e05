/*
 * Exercises the synchronizer's profile pages and JSON endpoints over HTTP, through sessions that
 * the shared WebHostFixture signs in. Most tests create profiles with AddProfile, which posts the
 * complete form built by ProfileForm. They then read the replies with the small helpers Success,
 * Result, Error, Groups and StateIn. Every test that creates a profile wraps its checks in
 * try/finally and calls DeleteAll, so the profile list is emptied even when an assertion fails.
 * Failure cases point at a loopback port from ClosedPortUrl that has no listener.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Synchronizer.Tests
{
    /// <summary>
    /// Profiles, the classic editor, the wizard, the connection tests and the health check, through the program as the
    /// web host runs it, against the Jira and TFS stand-ins. Every profile a test makes is deleted again.
    /// </summary>
    [Collection("web host")]
    public class ProfileJobsTests
    {
        /// <summary>
        /// Collection id sent with every profile and discovery call; GetTfsProjectCollections must
        /// return exactly this key (see the connection test).
        /// </summary>
        private const string CollectionId = "5f0c8a43-2d8e-4b57-9d1c-3a4e6f7b8c90";
        private const string TfsUser = "bo@example.com";
        private const string TfsPassword = "builder-pass";

        /// <summary>
        /// The web host and its Jira and TFS servers are shared by every test in the "web host"
        /// collection, not created per test.
        /// </summary>
        private readonly WebHostFixture host;

        public ProfileJobsTests(WebHostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// Cloud and on-premises profiles use the same TFS server and differ only in URL shape. The
        /// deployment-type endpoint answers "cloud" for this root URL and "server" for the "/tfs"
        /// form.
        /// </summary>
        private string CloudTfsUrl => host.Tfs.TfsUrl;

        private string OnPremisesTfsUrl => host.Tfs.TfsUrl + "/tfs";

        [Fact]
        public void Profiles_are_listed_cloned_enabled_and_deleted()
        {
            var session = host.SignIn();
            // Added with hosted: false. The list below shows it as Disabled, because only the
            // clone gets enabled.
            var guid = AddProfile(session, "List profile", hosted: false);
            try
            {
                Assert.Contains(Json(session.GetText("Tfs/GetAllProfiles")), p => (string)p["guid"] == guid && (string)p["Name"] == "List profile");

                // Cloning replies with the new profile's guid and the URL of its edit page.
                var clone = JObject.Parse(session.PostText("Tfs/CloneSyncProfile", ("guid", guid), ("name", "List profile copy")));
                var cloneGuid = (string)clone["guid"];
                Assert.Equal("/Tfs/Index/" + cloneGuid, (string)clone["url"]);
                // A name of only whitespace is refused with HTTP 400 rather than a JSON success
                // flag.
                var refused = session.Post("Tfs/CloneSyncProfile", ("guid", guid), ("name", " "));
                Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
                Assert.Contains("Synchronization profile name cannot be null nor empty", refused.Content.ReadAsStringAsync().Result);

                Assert.True(Success(session.PostText("Tfs/SetSyncProfileEnabled", ("guid", cloneGuid), ("enabled", "true"))));
                var list = session.GetText("Tfs/Index");
                Assert.Equal("Disabled", StateIn(list, "List profile"));
                Assert.Equal("Enabled", StateIn(list, "List profile copy"));
                // The clone's edit page still shows the Jira custom field id, so cloning carried
                // over the settings and not just the name.
                Assert.Contains("customfield_10108", session.GetText("Tfs/Index/" + cloneGuid));

                Assert.True(Success(session.PostText("Tfs/DeleteSyncProfile", ("guid", cloneGuid))));
                Assert.DoesNotContain(Json(session.GetText("Tfs/GetAllProfiles")), p => (string)p["guid"] == cloneGuid);
                // A second delete of the same guid reports "No such profile" in the error field
                // instead of succeeding again.
                Assert.Equal("No such profile", (string)JObject.Parse(session.PostText("Tfs/DeleteSyncProfile", ("guid", cloneGuid)))["error"]);
            }
            finally
            {
                // Removes every listed profile, including the clone if an assertion failed before
                // its own delete ran.
                DeleteAll(session);
            }
        }

        [Fact]
        public void Classic_editor_adds_updates_and_describes_a_cloud_profile_and_refuses_an_incomplete_one()
        {
            var session = host.SignIn();
            Assert.Contains("New synchronization profile", session.GetText("Tfs/Index/new"));

            // An empty Jira project is refused with success false and the reason in "msg", and
            // nothing is stored under that name.
            var incomplete = JObject.Parse(session.PostText("Tfs/AddNewSyncProfile", ProfileForm("Incomplete", hosted: true, jiraProject: "")));
            Assert.False((bool)incomplete["success"]);
            Assert.Equal("Jira Project must not be empty", (string)incomplete["msg"]);
            Assert.DoesNotContain(Json(session.GetText("Tfs/GetAllProfiles")), p => (string)p["Name"] == "Incomplete");

            var guid = AddProfile(session, "Cloud profile", hosted: true);
            try
            {
                // The default mappings come from both sides: work item types, then the states of the mapped types.
                var mappings = JObject.Parse(session.PostText("Tfs/GetMappedFields", ("guid", guid)))["result"]["mappings"];
                // The default Jira issue type mapping is expected to default to Bug.
                Assert.Contains(mappings, m => (string)m["jira"] == "issuetype" && (string)m["jiraDefault"] == "Bug");
                Assert.Contains(mappings, m => (string)m["tfs"] == "System.State" && (string)m["jiraDefault"] == "New");

                var details = JObject.Parse(session.PostText("Tfs/GetProfileDetails", ("guid", guid)))["result"]["profile"];
                Assert.Equal("DefaultCollection", (string)details["tfsCollection"]["Value"]);
                Assert.Equal("Alpha", (string)details["tfsProject"]["Value"]);
                Assert.Equal("true", (string)details["hosted"]);
                Assert.Equal("Software", (string)details["jiraProject"]["Value"]);
                Assert.Equal("Jira Key", (string)details["tfsCustomProperty"]["Value"]);
                Assert.Equal("Work Item Id", (string)details["jiraCustomProperty"]["Value"]);

                // Without passwords the stored ones are kept.
                var update = ProfileForm("Cloud profile renamed", hosted: true).Where(f => !f.Item1.EndsWith("password")).Concat(new[] { ("guid", guid) }).ToArray();
                // The update form drops every field whose name ends in "password" and adds the
                // guid. Success here shows the stored passwords still let the update through.
                Assert.True(Success(session.PostText("Tfs/UpdateSyncProfile", update)));
                Assert.Contains("Profile: Cloud profile renamed", session.GetText("Tfs/Index/" + guid));
                // The same update with jiraproject blanked. Note that UpdateSyncProfile puts its
                // reason in "error", whereas AddNewSyncProfile uses "msg".
                var emptied = update.Select(f => f.Item1 == "jiraproject" ? ("jiraproject", "") : f).ToArray();
                Assert.Equal("Jira Project must not be empty", (string)JObject.Parse(session.PostText("Tfs/UpdateSyncProfile", emptied))["error"]);

                // The endpoint echoes the stored direction back; the edit page checked below must
                // then render it.
                Assert.Equal(1, (int)JObject.Parse(session.PostText("Tfs/SetSyncDirection", ("guid", guid), ("syncdirection", "1")))["result"]["syncDirection"]);
                Assert.Equal("\"syncdirection\" parameter is required", (string)JObject.Parse(session.PostText("Tfs/SetSyncDirection", ("guid", guid)))["error"]);
                Assert.Equal(2, (int)JObject.Parse(session.PostText("Tfs/SetAttachmentMappingMode", ("guid", guid), ("attachmentmappingmode", "2")))["result"]["attachmentMappingMode"]);
                // The regex takes the syncdirection tag's attributes up to its closing '>', so the
                // value asserted is the one on that input alone.
                Assert.Contains("value=\"1\"", Regex.Match(session.GetText("Tfs/Index/" + guid), "name=\"syncdirection\"[^>]*").Value);

                // The reply nests its flag under result.Data.success, unlike the other endpoints'
                // top-level success.
                var cleared = JObject.Parse(session.PostText("Tfs/ClearJiraSprintsCache", ("guid", guid)));
                Assert.True((bool)cleared["result"]["Data"]["success"]);
            }
            finally
            {
                DeleteAll(session);
            }
        }

        [Fact]
        public void Wizard_builds_a_draft_step_by_step_to_an_enabled_profile()
        {
            var session = host.SignIn();
            var page = session.GetText("ProfileWizard/Index");
            Assert.Contains("id=\"general-settings\"", page);
            Assert.Contains("id=\"end-screen\"", page);

            // The draft is created at wizard step 2; each later post advances profilewizardstep to
            // 4, 6 and then 8.
            var draft = JObject.Parse(session.PostText("Tfs/AddNewDraftSyncProfile", ("name", "Wizard profile"), ("profilewizardstep", "2")));
            var guid = (string)draft["guid"];
            try
            {
                Assert.True((bool)draft["success"]);
                // Each step posts the whole wizard form, as the page does.
                var form = new Dictionary<string, string> { ["guid"] = guid, ["name"] = "Wizard profile", ["interval"] = "90" };
                // The steps cover Jira connection, then TFS connection, then projects and custom
                // fields. Each one is merged into the same dictionary, so every post carries all
                // fields gathered so far.
                foreach (var step in new[]
                {
                    new[] { ("jiraurl", host.JiraUrl), ("jiraondemand", "false"), ("jirauser", "admin"), ("jirapassword", "admin"), ("profilewizardstep", "4") },
                    new[] { ("tfsurl", OnPremisesTfsUrl), ("hostedtfs", "false"), ("tfsuser", TfsUser), ("tfsdomain", ""), ("tfspassword", TfsPassword), ("profilewizardstep", "6") },
                    new[] { ("jiraproject", "SW"), ("tfscollectionid", CollectionId), ("tfsproject", TfsStandInFixture.AlphaProjectId), ("jiratfscfid", "customfield_10108"),
                        ("tfsjiracfname", "Custom.JiraKey"), ("usehistory", "false"), ("profilewizardstep", "8") }
                })
                {
                    foreach (var (name, value) in step)
                    {
                        // Overwrites existing keys, which is how profilewizardstep moves forward
                        // while the earlier fields stay.
                        form[name] = value;
                    }
                    Assert.True(Success(session.PostText("Tfs/UpdateDraftSyncProfile", form.Select(f => (f.Key, f.Value)).ToArray())));
                }

                // Reopening the wizard by guid must restore both the last field values and the
                // last step reached.
                var resumed = session.GetText("ProfileWizard/Index/" + guid);
                Assert.Contains("name=\"jiraproject\" value=\"SW\"", resumed);
                Assert.Contains("name=\"profilewizardstep\" value=\"8\"", resumed);
                // A draft stays in the Draft state until it is enabled explicitly, whatever step
                // it has reached.
                Assert.Equal("Draft", StateIn(session.GetText("Tfs/Index"), "Wizard profile"));

                Assert.True(Success(session.PostText("Tfs/SetSyncProfileEnabled", ("guid", guid), ("enabled", "true"))));
                Assert.Equal("Enabled", StateIn(session.GetText("Tfs/Index"), "Wizard profile"));

                Assert.Contains("Profile not found", session.GetText("ProfileWizard/Index/" + Guid.NewGuid()));
                var badId = session.GetText("ProfileWizard/Index/not-a-guid");
                // A malformed id gets an error page carrying the GUID parsing message, rather than
                // "Profile not found".
                Assert.Contains("The profile can't be shown", badId);
                Assert.Contains("Guid should contain 32 digits", badId);
            }
            finally
            {
                DeleteAll(session);
            }
        }

        [Fact]
        public void Connection_tests_and_discovery_answer_from_the_servers()
        {
            var session = host.SignIn();
            // A URL with no listener, used to force connection failures on both sides.
            var nowhere = ClosedPortUrl();

            // The Jira URL is given with a trailing slash, and the test must still succeed.
            Assert.True(Success(session.PostText("Tfs/TestJira", ("url", host.JiraUrl + "/"), ("user", "admin"), ("password", "admin"), ("isJiraCloud", "false"))));
            // A wrong password and an unreachable server both fail with the same prefix followed
            // by the URL that was tried.
            Assert.StartsWith("Failed to fetch data from endpoint " + host.JiraUrl, Error(session.PostText("Tfs/TestJira", ("url", host.JiraUrl), ("user", "admin"), ("password", "wrong"))));
            Assert.StartsWith("Failed to fetch data from endpoint " + nowhere, Error(session.PostText("Tfs/TestJira", ("url", nowhere), ("user", "admin"), ("password", "admin"))));

            // Every TFS check runs twice: once as a cloud profile on the root URL and once as
            // on-premises on the "/tfs" URL.
            foreach (var (hosted, url) in new[] { ("true", CloudTfsUrl), ("false", OnPremisesTfsUrl) })
            {
                Assert.True(Success(session.PostText("Tfs/TestTfs", ("hostedtfs", hosted), ("url", url), ("user", TfsUser), ("domain", ""), ("password", TfsPassword))));
                // This call omits the domain parameter entirely; the reply must still be the
                // authorization failure, not a missing-parameter error.
                Assert.Contains("TF400813: The user is not authorized", Error(session.PostText("Tfs/TestTfs", ("hostedtfs", hosted), ("url", url), ("user", TfsUser), ("password", "wrong"))));
                Assert.StartsWith("Error while connecting to TFS server:", Error(session.PostText("Tfs/TestTfs", ("hostedtfs", hosted), ("url", nowhere), ("user", TfsUser), ("password", TfsPassword))));

                // One parameter set feeds all three discovery calls; collection and project are
                // sent to each, even where a call may not use them.
                var tfs = new[] { ("hostedtfs", hosted), ("url", url), ("user", TfsUser), ("password", TfsPassword), ("collection", CollectionId), ("project", TfsStandInFixture.AlphaProjectId) };
                Assert.Equal(CollectionId, (string)Result(session.PostText("Tfs/GetTfsProjectCollections", tfs))["collections"].Single()["Key"]);
                // Projects must come back in this order, Alpha before Beta.
                Assert.Equal(new[] { "Alpha", "Beta" }, Result(session.PostText("Tfs/GetTfsProjects", tfs))["projects"].Select(p => (string)p["Value"]));
                Assert.Contains(Result(session.PostText("Tfs/GetTfsCustomFields", tfs))["fields"], f => (string)f["Key"] == "Custom.JiraKey");
            }
            // Without the user parameter, discovery is refused before any server is contacted.
            Assert.Equal("\"user\" parameter is required", Error(session.PostText("Tfs/GetTfsProjectCollections", ("url", CloudTfsUrl), ("password", TfsPassword))));

            var jira = new[] { ("url", host.JiraUrl), ("user", "admin"), ("password", "admin"), ("project", "SW"), ("onDemand", "false") };
            // Jira projects are expected in this order, SW before SD.
            Assert.Equal(new[] { "SW", "SD" }, Result(session.PostText("Tfs/GetJiraProjects", jira))["projects"].Select(p => (string)p["Key"]));
            var fields = Result(session.PostText("Tfs/GetJiraCustomFields", jira))["fields"];
            Assert.Contains(fields, f => (string)f["Key"] == "customfield_10108" && (string)f["Value"] == "Work Item Id");

            Assert.Equal("cloud", (string)JObject.Parse(session.GetText("api/connection/tfs/deployment-type?url=" + Uri.EscapeDataString(CloudTfsUrl)))["deploymentType"]);
            Assert.Equal("server", (string)JObject.Parse(session.GetText("api/connection/tfs/deployment-type?url=" + Uri.EscapeDataString(OnPremisesTfsUrl)))["deploymentType"]);
            // The test expects error code 2 for the closed port and 3 when the Jira address is
            // given to TFS detection.
            Assert.Equal(2, (int)JObject.Parse(session.GetText("api/connection/tfs/deployment-type?url=" + Uri.EscapeDataString(nowhere)))["error"]["ErrorCode"]);
            Assert.Equal(3, (int)JObject.Parse(session.GetText("api/connection/tfs/deployment-type?url=" + Uri.EscapeDataString(host.JiraUrl)))["error"]["ErrorCode"]);
            // Jira detection is asked three times, and the answer must be the same each time.
            for (var i = 0; i < 3; i++)
            {
                Assert.Equal("server", (string)JObject.Parse(session.GetText("api/connection/jira/deployment-type?url=" + Uri.EscapeDataString(host.JiraUrl)))["deploymentType"]);
            }
            Assert.Equal(2, (int)JObject.Parse(session.GetText("api/connection/jira/deployment-type?url=" + Uri.EscapeDataString(nowhere)))["error"]["ErrorCode"]);
        }

        [Fact]
        public void Health_check_reports_each_side_without_sign_in()
        {
            var session = host.SignIn();
            var guid = AddProfile(session, "Health profile", hosted: false);
            try
            {
                // A session that never signs in; the health check must answer without
                // authentication.
                var anonymous = new WebSession(host.BaseUrl);
                var healthy = Groups(anonymous.GetText($"Profiles/{guid}/HealthCheck"));
                Assert.Equal(new[] { "Jira connection", "Jira user account", "TFS connection", "TFS user credentials" }, healthy.Keys);
                // Every group in the healthy case reports Status 1.
                Assert.All(healthy.Values, g => Assert.Equal(1, (int)g["Status"]));
                Assert.Contains(healthy["Jira connection"]["CheckResults"], r => (string)r["Message"] == "Your Jira version is 8.20.10");
                Assert.Equal("You're logged in as Bo Builder (bo@example.com)", (string)healthy["TFS user credentials"]["CheckResults"][0]["Message"]);
                // The second TFS credentials result counts the projects and collections that were
                // reached.
                Assert.Equal("Found 2 project(s) in 1 collection(s)", (string)healthy["TFS user credentials"]["CheckResults"][1]["Message"]);

                var nowhere = ClosedPortUrl();
                // The posted JiraUrl replaces the stored one for this check only; the TFS groups
                // still report healthy.
                var jiraDown = Groups(anonymous.PostText($"Profiles/{guid}/HealthCheck", ("JiraUrl", nowhere)));
                Assert.True((bool)jiraDown["Jira connection"]["CheckResults"][0]["Failed"]);
                Assert.StartsWith("Connection test results with error:", (string)jiraDown["Jira connection"]["CheckResults"][0]["Message"]);
                Assert.Equal(1, (int)jiraDown["TFS user credentials"]["Status"]);

                // With TFS unreachable, the credentials group holds just one failed "Login test"
                // result.
                var tfsDown = Groups(anonymous.PostText($"Profiles/{guid}/HealthCheck", ("TfsUrl", nowhere + "/tfs")));
                Assert.Equal(1, (int)tfsDown["Jira connection"]["Status"]);
                Assert.Equal("Login test", (string)tfsDown["TFS user credentials"]["CheckResults"].Single()["Name"]);
                Assert.True((bool)tfsDown["TFS user credentials"]["CheckResults"].Single()["Failed"]);

                // An unknown guid gives HTTP 404 with a "Profile not found" body.
                var missing = anonymous.Get($"Profiles/{Guid.NewGuid()}/HealthCheck");
                Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
                Assert.Contains("Profile not found", missing.Content.ReadAsStringAsync().Result);
            }
            finally
            {
                DeleteAll(session);
            }
        }

        /// <summary>
        /// The complete add/update form. jiraProject lets a test blank one required field, and
        /// hosted switches both the TFS URL and the hostedtfs flag.
        /// </summary>
        private (string, string)[] ProfileForm(string name, bool hosted, string jiraProject = "SW")
        {
            return new[]
            {
                ("name", name), ("interval", "120"), ("jiraurl", host.JiraUrl), ("jirauser", "admin"), ("jirapassword", "admin"), ("jiraproject", jiraProject),
                ("jiratfscfid", "customfield_10108"), ("tfsurl", hosted ? CloudTfsUrl : OnPremisesTfsUrl), ("tfsuser", TfsUser), ("tfsdomain", ""),
                ("tfspassword", TfsPassword), ("tfscollectionid", CollectionId), ("tfsproject", TfsStandInFixture.AlphaProjectId),
                ("tfsjiracfname", "Custom.JiraKey"), ("hostedtfs", hosted ? "true" : "false")
            };
        }

        /// <summary>
        /// Fails the test with the server's "msg" text if the add is refused; otherwise returns the
        /// new profile's guid.
        /// </summary>
        private string AddProfile(WebSession session, string name, bool hosted)
        {
            var added = JObject.Parse(session.PostText("Tfs/AddNewSyncProfile", ProfileForm(name, hosted)));
            Assert.True((bool)added["success"], (string)added["msg"]);
            return (string)added["guid"];
        }

        /// <summary>
        /// Replies to the delete posts are not checked, so a delete that fails leaves its profile
        /// listed without failing the test.
        /// </summary>
        private static void DeleteAll(WebSession session)
        {
            foreach (var profile in Json(session.GetText("Tfs/GetAllProfiles")))
            {
                session.Post("Tfs/DeleteSyncProfile", ("guid", (string)profile["guid"]));
            }
        }

        private static JArray Json(string text) => JArray.Parse(text);

        /// <summary>
        /// Asserts success and uses the reply's "error" text as the failure message. It returns
        /// true only so callers can wrap it in Assert.True.
        /// </summary>
        private static bool Success(string text)
        {
            var reply = JObject.Parse(text);
            Assert.True((bool)reply["success"], (string)reply["error"]);
            return true;
        }

        /// <summary>
        /// Parses the reply twice: once to check success, then again to take its "result" object.
        /// </summary>
        private static JToken Result(string text)
        {
            Success(text);
            return JObject.Parse(text)["result"];
        }

        /// <summary>
        /// Asserts the call failed and returns its "error" text for the caller's own checks.
        /// </summary>
        private static string Error(string text)
        {
            var reply = JObject.Parse(text);
            Assert.False((bool)reply["success"]);
            return (string)reply["error"];
        }

        /// <summary>
        /// The health reply is an array of groups keyed here by their Name; two groups with the
        /// same name would make ToDictionary throw.
        /// </summary>
        private static Dictionary<string, JToken> Groups(string text) => JArray.Parse(text).ToDictionary(g => (string)g["Name"], g => g);

        /// <summary>The State cell of a profile's row in the profile list.</summary>
        private static string StateIn(string listPage, string profileName)
        {
            // Requires "</td>" right after the name, so "List profile" does not match the row
            // "List profile copy". Example: "<td>List profile</td> <td>Disabled</td>" yields
            // "Disabled". With no match the result is an empty string.
            return Regex.Match(listPage, "<td>" + Regex.Escape(profileName) + "</td>\\s*<td>(\\w+)</td>").Groups[1].Value;
        }

        /// <summary>A loopback address nothing listens on.</summary>
        private static string ClosedPortUrl()
        {
            // The port comes from WebHostFixture.FreePort, and no listener is started on it here.
            var port = WebHostFixture.FreePort();
            return "http://127.0.0.1:" + port;
        }
    }
}
