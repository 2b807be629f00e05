/*
 * Tests a profile's field, value, user, link-type and hierarchy mappings, Active Directory
 * settings, filters and sync errors end to end through the web host. A signed-in WebSession posts
 * form fields to the classic Tfs/ actions, which answer with JSON holding success, result or
 * error. It also sends requests to the api/profiles/{guid}/ REST routes, which answer with a
 * status and JSON or bare text. Each test first creates its own profile through CreateProfile and
 * works only on that guid, then checks each change by reading it back through the same actions or
 * routes. The sync-error test needs errors stored in the site's database, so RecordErrors writes
 * them from a second application domain, using issues fetched from the Jira server.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using ZaldaLor.Synchronizer.Db;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;

namespace Synchronizer.Tests
{
    /// <summary>
    /// Field, value, user, link-type and hierarchy mappings, the Active Directory settings, the JQL/WIQL filters and the
    /// sync errors of a profile, through the program as the web host runs it, against the Jira, TFS and directory
    /// stand-ins.
    /// </summary>
    [Collection("web host")]
    public class MappingJobsTests
    {
        /// <summary>
        /// The web host shared by the collection, which supplies JiraUrl, Tfs, BaseUrl and Site.
        /// </summary>
        private readonly WebHostFixture host;

        public MappingJobsTests(WebHostFixture host)
        {
            this.host = host;
        }

        /// <summary>A classic-editor profile: Jira project SW, cloud TFS project Alpha.</summary>
        private string CreateProfile(WebSession session, string name)
        {
            // Posts the New profile form with the profile disabled; the answer's success flag
            // gates the test, with msg as the failure text, and guid is the key that every later
            // call passes.
            var answer = JObject.Parse(session.PostText("Tfs/AddNewSyncProfile", ("name", name), ("interval", "60"),
                ("jiraurl", host.JiraUrl), ("jirauser", "admin"), ("jirapassword", "admin"), ("jiraproject", "SW"),
                ("jiratfscfid", "customfield_10108"), ("jiraondemand", "false"),
                ("tfsurl", host.Tfs.TfsUrl), ("tfsuser", "ada@example.com"), ("tfsdomain", ""), ("tfspassword", "personal-access-token"),
                ("tfscollectionid", TfsStandInFixture.CollectionId), ("tfsproject", TfsStandInFixture.AlphaProjectId), ("tfsjiracfname", "Custom.JiraKey"),
                ("hostedtfs", "true"), ("enabled", "false")));
            Assert.True((bool)answer["success"], (string)answer["msg"]);
            return (string)answer["guid"];
        }

        /// <summary>
        /// Puts the guid in front of the form fields and parses the JSON answer; failing actions
        /// also answer with JSON, so callers read success, result or error from it.
        /// </summary>
        private static JObject Post(WebSession session, string action, string guid, params (string Name, string Value)[] form) =>
            JObject.Parse(session.PostText("Tfs/" + action, new[] { ("guid", guid) }.Concat(form).ToArray()));

        /// <summary>
        /// The path is relative to the session client's base address; a body, when given, is sent
        /// as UTF-8 JSON, and both the status and the raw text come back so a test can check
        /// either.
        /// </summary>
        private static (HttpStatusCode Status, string Body) Api(WebSession session, HttpMethod method, string guid, string path, object body = null)
        {
            var request = new HttpRequestMessage(method, $"api/profiles/{guid}/{path}");
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }
            var response = session.Client.SendAsync(request).Result;
            return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Single throws when the Jira field is unmapped or mapped twice, and that fails the test.
        /// </summary>
        private static JToken Mapping(JObject answer, string jiraField) =>
            answer["result"]["mappings"].Single(m => (string)m["jira"] == jiraField);

        [Fact]
        public void Field_and_value_mappings_follow_the_fields_and_values_of_both_sides()
        {
            var session = host.SignIn();
            var guid = CreateProfile(session, "field mappings");

            // The default mappings pair only values both sides offer: Jira has Open/In Progress/Resolved/Closed, the TFS
            // types Bug and Task have New/Active/Resolved/Closed/Removed.
            var mapped = Post(session, "GetMappedFields", guid);
            Assert.Equal("Bug", (string)Mapping(mapped, "issuetype")["jiraDefault"]);
            Assert.Equal("System.Title", (string)Mapping(mapped, "summary")["tfs"]);
            var states = Post(session, "GetStateMapping", guid)["result"]["valueMappings"].Select(v => (string)v["jira"] + ">" + (string)v["tfs"]);
            // Only three of the four Jira states get a partner: Closed and Resolved by the same
            // name, and Open with New, while In Progress stays unmapped. The pairs come back in
            // alphabetical order of the Jira value.
            Assert.Equal(new[] { "Closed>Closed", "Open>New", "Resolved>Resolved" }, states);
            Assert.Equal(new[] { "Bug>Bug", "Task>Task" }, Post(session, "GetTypeMapping", guid)["result"]["valueMappings"].Select(v => (string)v["jira"] + ">" + (string)v["tfs"]));
            // Jira's Sub-task has no TFS type of the same name and is paired with Task.
            Assert.Equal("Sub-task>Task", Post(session, "GetSubtaskMapping", guid)["result"]["valueMappings"].Select(v => (string)v["jira"] + ">" + (string)v["tfs"]).Single());
            Assert.Contains("Microsoft.VSTS.Common.Priority", Post(session, "GetAllFields", guid)["result"]["tfsFields"].Select(f => (string)f["Key"]));
            // Single requires that the TFS side offers exactly one link type.
            Assert.Equal("System.LinkTypes.Hierarchy", (string)Post(session, "GetLinkTypes", guid)["result"]["LinkTypes"].Single()["ReferenceName"]);

            // A field that only one of the mapped work item types has cannot be mapped.
            Assert.Contains("Cannot find field Microsoft.VSTS.Common.Severity on work item type Task",
                (string)Post(session, "MapFields", guid, ("jira", "customfield_10103"), ("tfs", "Microsoft.VSTS.Common.Severity"))["error"]);

            // Mapping priority answers the new mapping's id, which every later call on this
            // mapping passes as mappingid.
            var priority = (string)Post(session, "MapFields", guid, ("jira", "priority"), ("tfs", "Microsoft.VSTS.Common.Priority"))["result"]["id"];
            var metadata = Post(session, "GetMapping", guid, ("mappingid", priority))["result"];
            // Four TFS priorities against five Jira ones, so at least one TFS value must take two
            // Jira values.
            Assert.Equal(new[] { "1", "2", "3", "4" }, metadata["tfsMetadata"]["AllowedValues"].Select(v => (string)v["Value"]));
            Assert.Equal(new[] { "Highest", "High", "Medium", "Low", "Lowest" }, metadata["jiraMetadata"]["AllowedValues"].Select(v => (string)v["Value"]));
            // A new mapping starts in mode 2; SetMappingMode below changes it to 1.
            Assert.Equal(2, (int)metadata["mode"]);

            Post(session, "MapValues", guid, ("mappingid", priority), ("jira", "Highest"), ("tfs", "1"));
            // The second pair targets the same TFS value 1 and is sent with allowDuplicates true;
            // its answer already lists every value pair of the mapping.
            var values = Post(session, "MapValues", guid, ("mappingid", priority), ("jira", "High"), ("tfs", "1"), ("allowDuplicates", "true"))["result"]["mappings"];
            var high = (string)values.Single(v => (string)v["jira"] == "High")["id"];
            // The High pair's id, taken from that list, becomes the default pair.
            Assert.True((bool)Post(session, "SetDefaultValueMapping", guid, ("mappingid", priority), ("id", high))["success"]);
            var afterDefault = JObject.Parse(session.PostText("Tfs/GetMappedValues", ("guid", guid), ("mappingid", priority)))["result"]["mappings"];
            // High comes before Highest, which is not the order in which they were mapped, and
            // only the default pair is flagged isFromDefault.
            Assert.Equal(new[] { "High", "Highest" }, afterDefault.Select(v => (string)v["jira"]));
            Assert.True((bool)afterDefault.Single(v => (string)v["jira"] == "High")["isFromDefault"]);
            // Removing the default pair leaves only Highest.
            Post(session, "UnmapValues", guid, ("mappingid", priority), ("id", high));
            Assert.Equal("Highest", (string)Post(session, "GetMappedValues", guid, ("mappingid", priority))["result"]["mappings"].Single()["jira"]);
            // A fresh WebSession that is not signed in gets an answer that does not contain the
            // mapped value.
            Assert.DoesNotContain("Highest", new WebSession(host.BaseUrl).PostText("Tfs/GetMappedValues", ("guid", guid), ("mappingid", priority)));

            // With what=tfs, Medium is stored as the mapping's tfsDefault, which GetMappedFields
            // shows below.
            Post(session, "SetFieldDefault", guid, ("mappingid", priority), ("what", "tfs"), ("value", "Medium"));
            Post(session, "SetMappingDirection", guid, ("mappingid", priority), ("direction", "1"));
            var priorityMapping = Mapping(Post(session, "GetMappedFields", guid), "priority");
            Assert.Equal("Medium", (string)priorityMapping["tfsDefault"]);
            Assert.Equal(1, (int)priorityMapping["direction"]);
            Post(session, "SetMappingMode", guid, ("mappingid", priority), ("mode", "1"));
            Assert.Equal(1, (int)Post(session, "GetMapping", guid, ("mappingid", priority))["result"]["mode"]);
            // After the change to mode 1 the TFS values on offer are still 1 to 4.
            Assert.Equal(new[] { "1", "2", "3", "4" }, Post(session, "GetAvailableFieldValues", guid, ("mappingid", priority))["result"]["tfsMetadata"]["AllowedValues"].Select(v => (string)v["Value"]));
            // The existing mapping is pointed at System.Reason and keeps its id, which UnmapFields
            // uses further down.
            Assert.True((bool)Post(session, "UpdateMappingFields", guid, ("mappingid", priority), ("jiraField", "priority"), ("tfsField", "System.Reason"))["success"]);
            Assert.Equal("System.Reason", (string)Mapping(Post(session, "GetMappedFields", guid), "priority")["tfs"]);

            // The same mappings through the REST API.
            var (status, body) = Api(session, HttpMethod.Get, guid, "mappings/fields");
            Assert.Equal(HttpStatusCode.OK, status);
            // The REST answer uses PascalCase names such as JiraField and TfsField, unlike the
            // camelCase names in the form answers.
            Assert.Contains(JObject.Parse(body)["Mappings"], m => (string)m["JiraField"] == "priority" && (string)m["TfsField"] == "System.Reason");
            (status, body) = Api(session, HttpMethod.Post, guid, "mappings/fields?jiraField=customfield_10100&tfsField=System.Tags");
            // Both fields travel in the query string with no body, and the answer carries the new
            // mapping's Id.
            Assert.Equal(HttpStatusCode.OK, status);
            var notes = (string)JObject.Parse(body)["Id"];
            // A PUT with no body to the mapping's default route must answer 200.
            Assert.Equal(HttpStatusCode.OK, Api(session, HttpMethod.Put, guid, $"mappings/fields/{notes}/default").Status);
            // The answer is the bare text false, not a JSON object.
            Assert.Equal("false", Api(session, HttpMethod.Get, guid, "mappings/fields/contains-user-mapping").Body);
            (status, body) = Api(session, HttpMethod.Delete, guid, $"mappings/fields/{notes}");
            // The DELETE answers with the remaining mappings, so the removal is checked on its own
            // response.
            Assert.DoesNotContain(JObject.Parse(body)["Mappings"], m => (string)m["JiraField"] == "customfield_10100");

            Post(session, "UnmapFields", guid, ("id", priority));
            Assert.DoesNotContain(Post(session, "GetMappedFields", guid)["result"]["mappings"], m => (string)m["jira"] == "priority");
            Post(session, "MapFields", guid, ("jira", "priority"), ("tfs", "Microsoft.VSTS.Common.Priority"));
            // After priority is removed and mapped again, SetDefaultMappings replaces the whole
            // list, so priority is no longer in it.
            Assert.True((bool)Post(session, "SetDefaultMappings", guid)["success"]);
            var defaults = Post(session, "GetMappedFields", guid)["result"]["mappings"];
            // Mappings whose tfs value starts with # are left out of the comparison; four named
            // fields out of five mappings means exactly one such mapping remains.
            Assert.Equal(new[] { "System.State", "System.Description", "System.WorkItemType", "System.Title" },
                defaults.Select(m => (string)m["tfs"]).Where(field => !field.StartsWith("#")));
            Assert.Equal(5, defaults.Count());
        }

        [Fact]
        public void User_mappings_pair_the_users_of_both_sides_and_the_directory_settings_are_tested_before_use()
        {
            var session = host.SignIn();
            // The classic New profile gives it its user mapping configuration.
            var guid = CreateProfile(session, "user mappings");
            // A TFS account with the e-mail address of the Jira user jdoe, for this test only.
            var johnny = new JObject { ["id"] = "4d5e6f70-8192-4a3b-9c4d-5e6f708192a3", ["displayName"] = "Johnny Doe", ["uniqueName"] = "jdoe@example.test",
                ["mailAddress"] = "jdoe@example.test", ["domain"] = "example.test", ["principalName"] = "jdoe@example.test" };
            // The TFS server's users array is live shared data, so it is locked while the extra
            // account is added and removed.
            var tfsUsers = (JArray)host.Tfs.Server.Data["users"];
            lock (tfsUsers) tfsUsers.Add(johnny);
            JObject initial, byEmail;
            // Both reads happen while the extra account exists; the finally block removes it even
            // if a request throws.
            try
            {
                initial = JObject.Parse(Api(session, HttpMethod.Get, guid, "mappings/users").Body);
                byEmail = JObject.Parse(Api(session, HttpMethod.Post, guid, "mappings/users/attempt-map-by-email").Body);
            }
            finally
            {
                lock (tfsUsers) johnny.Remove();
            }
            // Key is the Jira user name on the Jira side and the display name on the TFS side.
            Assert.Equal(new[] { "admin", "jdoe", "asmith" }, initial["JiraUsers"].Select(u => (string)u["Key"]));
            Assert.Contains("Johnny Doe", initial["AzureUsers"].Select(u => (string)u["Key"]));
            Assert.Empty(initial["Mappings"]);
            // The e-mail match produces exactly one new pair.
            Assert.Equal(1, (int)byEmail["MappedUsersCounter"]);
            Assert.Equal("jdoe>Johnny Doe", byEmail["Mappings"].Select(m => (string)m["JiraUserToMap"]["Key"] + ">" + (string)m["TfsUserToMap"]["Key"]).Single());

            // A manual pair is posted as JSON with a key and a display name for each side, and its
            // Id comes back for the deletion below.
            var (status, body) = Api(session, HttpMethod.Post, guid, "mappings/users", new
            {
                JiraUserToMap = new { Key = "asmith", DisplayName = "Anna Smith" },
                TfsUserToMap = new { Key = "Bo Builder", DisplayName = "Bo Builder" }
            });
            Assert.Equal(HttpStatusCode.OK, status);
            var anna = (string)JObject.Parse(body)["Id"];
            Assert.Equal(new[] { "Anna Smith" }, JArray.Parse(Api(session, HttpMethod.Get, guid, "mappings/users/jira/Anna").Body).Select(u => (string)u["DisplayName"]));
            // The same search with /true appended returns an empty list.
            Assert.Empty(JArray.Parse(Api(session, HttpMethod.Get, guid, "mappings/users/jira/Anna/true").Body));
            // The delete answers the bare text true, which leaves only the e-mail pair.
            Assert.Equal("true", Api(session, HttpMethod.Delete, guid, "mappings/users/" + anna).Body);
            Assert.Single(JObject.Parse(Api(session, HttpMethod.Get, guid, "mappings/users").Body)["Mappings"]);

            var defaults = JObject.Parse(Api(session, HttpMethod.Get, guid, "mappings/users/defaults").Body);
            // Before any change the Jira default is -error-, one of the two special values on
            // offer.
            Assert.Equal("-error-", (string)defaults["DefaultValues"]["JiraUserToMap"]["Key"]);
            Assert.Equal(new[] { "-error-", "-empty-" }, defaults["SpecialValues"].Select(v => (string)v["Key"]));
            // The defaults PUT answers 204; here the TFS side takes the special value -empty-.
            Assert.Equal(HttpStatusCode.NoContent, Api(session, HttpMethod.Put, guid, "mappings/users/defaults", new
            {
                JiraUserToMap = new { Key = "admin", DisplayName = "Ada Admin" },
                TfsUserToMap = new { Key = "-empty-", DisplayName = "Empty value" }
            }).Status);
            defaults = JObject.Parse(Api(session, HttpMethod.Get, guid, "mappings/users/defaults").Body);
            Assert.Equal("admin>-empty-", (string)defaults["DefaultValues"]["JiraUserToMap"]["Key"] + ">" + (string)defaults["DefaultValues"]["TfsUserToMap"]["Key"]);

            // Active Directory: the settings are checked against the directory before they are kept.
            var port = WebHostFixture.FreePort();
            // The directory server is disposed when the block ends, so the configuration read
            // after the block comes back while the server is no longer running.
            using (var directory = new DirectoryServer.Server(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "directory-seed.json")))
            {
                directory.Start();
                var adHost = "127.0.0.1:" + port;
                Assert.True((bool)Post(session, "TestActiveDirectoryConfiguration", guid, ("host", adHost), ("type", "sAMAccountName"), ("user", @"CORP\admin"), ("password", "admin"))["success"]);
                // Each failure comes back as error text after a fixed prefix, not as an HTTP
                // error.
                Assert.Equal("Active directory connection test failed due to: Invalid user credentials",
                    (string)Post(session, "TestActiveDirectoryConfiguration", guid, ("host", adHost), ("type", "sAMAccountName"), ("user", @"CORP\admin"), ("password", "wrong"))["error"]);
                Assert.Equal("Active directory connection test failed due to: Unsupported identity type: mail",
                    (string)Post(session, "TestActiveDirectoryConfiguration", guid, ("host", adHost), ("type", "mail"), ("user", @"CORP\admin"), ("password", "admin"))["error"]);

                // A wrong password makes Set fail, and enabled reads back as false, so the failed
                // check kept the settings from being stored as enabled.
                Assert.False((bool)Post(session, "SetActiveDirectoryConfiguration", guid, ("host", adHost), ("type", "userPrincipalName"), ("user", @"CORP\admin"), ("password", "wrong"), ("enabled", "true"))["success"]);
                Assert.False((bool)Post(session, "GetActiveDirectoryConfiguration", guid)["result"]["enabled"]);
                Assert.True((bool)Post(session, "SetActiveDirectoryConfiguration", guid, ("host", adHost), ("type", "userPrincipalName"), ("user", @"CORP\admin"), ("password", "admin"), ("enabled", "true"))["success"]);
                // With an empty password the test still answers success here, after the settings
                // with the correct password were saved.
                Assert.True((bool)Post(session, "TestActiveDirectoryConfiguration", guid, ("host", adHost), ("type", "sAMAccountName"), ("user", @"CORP\admin"), ("password", ""))["success"]);
            }
            var configuration = Post(session, "GetActiveDirectoryConfiguration", guid)["result"];
            Assert.True((bool)configuration["enabled"]);
            Assert.Equal("userPrincipalName", (string)configuration["type"]);
            Assert.Equal(@"CORP\admin", (string)configuration["login"]);
            // The read returns an empty string in place of the stored password.
            Assert.Equal("", (string)configuration["password"]);
        }

        [Fact]
        public void Link_type_and_hierarchy_mappings_offer_the_link_types_of_both_sides()
        {
            var session = host.SignIn();
            var guid = CreateProfile(session, "link mappings");
            // The classic link-mapping page contains the REST route it calls.
            Assert.Contains($"/api/profiles/{guid}/mappings/links", session.GetText($"Profiles/{guid}/mappings/links"));

            var available = JObject.Parse(Api(session, HttpMethod.Get, guid, "mappings/links/availableValues").Body);
            // The three Jira link types come in id order, each with its LabelB text.
            Assert.Equal(new[] { "10000:blocks", "10001:relates to", "10002:duplicates" }, available["jiraLinkTypeWithLabels"].Select(l => (string)l["JiraLinkType"] + ":" + (string)l["LabelB"]));
            Assert.Contains("System.LinkTypes.Dependency:Successor", available["tfsLinkTypeWithLabels"].Select(l => (string)l["TfsLinkType"] + ":" + (string)l["LabelB"]));

            // The Jira link type is sent as a number and the TFS type as a reference name; the
            // answer's Id is what the DELETE needs.
            var (status, body) = Api(session, HttpMethod.Post, guid, "mappings/links/values", new { JiraLinkType = 10000, TfsLinkType = "System.LinkTypes.Dependency" });
            Assert.Equal(HttpStatusCode.OK, status);
            var id = (string)JObject.Parse(body)["Id"];
            Assert.Equal("10000>System.LinkTypes.Dependency", JObject.Parse(Api(session, HttpMethod.Get, guid, "mappings/links").Body)["LinkTypesMappings"]
                .Select(m => (string)m["JiraLinkType"] + ">" + (string)m["TfsLinkType"]).Single());
            Api(session, HttpMethod.Delete, guid, "mappings/links/values/" + id);
            // The DELETE's status is not read, so this list check is what shows the delete worked.
            Assert.Empty(JObject.Parse(Api(session, HttpMethod.Get, guid, "mappings/links").Body)["LinkTypesMappings"]);

            var hierarchy = JObject.Parse(Api(session, HttpMethod.Get, guid, "mappings/hierarchy").Body);
            // A new profile starts with hierarchy synchronization off and no Epic Name mapping.
            Assert.False((bool)hierarchy["hierarchyConfiguration"]["Enabled"]);
            Assert.False((bool)hierarchy["isEpicNameMapped"]);
            Assert.Equal(HttpStatusCode.NoContent, Api(session, HttpMethod.Post, guid, "mappings/hierarchy",
                new { Enabled = true, JiraLinkId = 10001, UseEpicLinks = false, JiraLinkIsInverted = true }).Status);
            hierarchy = JObject.Parse(Api(session, HttpMethod.Get, guid, "mappings/hierarchy").Body);
            // The four values are read as text in the order of the key list, so booleans appear as
            // True or False.
            Assert.Equal("True 10001 False True", string.Join(" ", new[] { "Enabled", "JiraLinkId", "UseEpicLinks", "JiraLinkIsInverted" }.Select(k => (string)hierarchy["hierarchyConfiguration"][k])));
        }

        [Fact]
        public void Filters_run_their_queries_against_both_sides_before_they_are_kept()
        {
            var session = host.SignIn();
            var guid = CreateProfile(session, "filters");
            var data = JObject.Parse(Api(session, HttpMethod.Get, guid, "filters").Body);
            Assert.False((bool)data["filtersSynchronization"]["jiraFilteringEnabled"]);
            // A new profile has Jira filtering off, and its JQL appendix limits queries to the
            // profile's project SW.
            Assert.Equal("AND project = \"SW\"", (string)data["jqlAppendix"]);

            // Type Jql runs the query against Jira and Wiql runs it against TFS; the answer gives
            // success with a match count, or a reason when it fails.
            var jql = JObject.Parse(Api(session, HttpMethod.Post, guid, "filters/test", new { query = "issuetype = Bug", type = "Jql" }).Body);
            Assert.True((bool)jql["success"]);
            Assert.Equal(1, (int)jql["total"]);
            var badJql = JObject.Parse(Api(session, HttpMethod.Post, guid, "filters/test", new { query = "nosuchfield = Bug", type = "Jql" }).Body);
            Assert.False((bool)badJql["success"]);
            // The unknown field is reported in reason, not through the HTTP status.
            Assert.Contains("Field 'nosuchfield' does not exist", (string)badJql["reason"]);
            var wiql = JObject.Parse(Api(session, HttpMethod.Post, guid, "filters/test", new { query = "[System.WorkItemType] = 'User Story'", type = "Wiql" }).Body);
            Assert.True((bool)wiql["success"]);
            Assert.Equal(1, (int)wiql["total"]);
            var badWiql = JObject.Parse(Api(session, HttpMethod.Post, guid, "filters/test", new { query = "[System.WorkItemType] = = 'Bug'", type = "Wiql" }).Body);
            Assert.False((bool)badWiql["success"]);
            // The doubled = is a WIQL syntax error, and reason starts with its TF51006 code.
            Assert.StartsWith("TF51006", (string)badWiql["reason"]);

            var (status, body) = Api(session, HttpMethod.Post, guid, "filters",
                new { jiraFilteringEnabled = true, jqlFilterText = "issuetype = Bug", azureFilteringEnabled = true, wiqlFilterText = "[System.WorkItemType] = = 'Bug'" });
            // Both queries run before anything is saved: one bad WIQL turns the whole save into a
            // 400 carrying that error, and the Jira filter sent with it is not stored either.
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Contains("TF51006", body);
            Assert.False((bool)JObject.Parse(Api(session, HttpMethod.Get, guid, "filters").Body)["filtersSynchronization"]["jiraFilteringEnabled"]);

            (status, body) = Api(session, HttpMethod.Post, guid, "filters",
                new { jiraFilteringEnabled = true, jqlFilterText = "issuetype = Bug", azureFilteringEnabled = false, wiqlFilterText = "" });
            // With TFS filtering off and an empty WIQL the save answers 201.
            Assert.Equal(HttpStatusCode.Created, status);
            var saved = JObject.Parse(Api(session, HttpMethod.Get, guid, "filters").Body)["filtersSynchronization"];
            // The three saved values are compared as one string; JValue formats booleans as True
            // or False.
            Assert.Equal("True issuetype = Bug False", $"{saved["jiraFilteringEnabled"]} {saved["jqlFilterText"]} {saved["azureFilteringEnabled"]}");
        }

        [Fact]
        public void Sync_errors_of_a_profile_are_listed_marked_for_a_new_run_and_deleted()
        {
            var session = host.SignIn();
            var guid = CreateProfile(session, "sync errors");
            // A plain HttpClient with Basic credentials fetches the two issues directly from the
            // Jira REST API, and their JSON is what the error records are built from.
            var jira = new HttpClient { BaseAddress = new Uri(host.JiraUrl + "/") };
            jira.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes("admin:admin")));
            RecordErrors(guid, new[] { "SW-1", "SW-2" }.Select(key => jira.GetStringAsync("rest/api/2/issue/" + key).Result).ToArray());

            Assert.Contains("Profile: sync errors", session.GetText("SyncError/Index/" + guid));
            JObject Errors() => JObject.Parse(session.GetText($"SyncError/GetSyncErrors/{guid}?limit=-1&offset=0"));
            // Errors reads all of the profile's rows; Forced turns them into key=flag pairs sorted
            // by issue key, so the order of rows from the server does not matter.
            string Forced(JObject errors) => string.Join(" ", errors["rows"].OrderBy(r => (string)r["JiraIssueKey"]).Select(r => (string)r["JiraIssueKey"] + "=" + (bool)r["ForceSynchronization"]));
            var listed = Errors();
            Assert.True((bool)listed["success"], (string)listed["message"]);
            Assert.Equal(2, (int)listed["total"]);
            var second = listed["rows"].Single(r => (string)r["JiraIssueKey"] == "SW-2");
            Assert.Equal(host.JiraUrl + "/browse/SW-2", (string)second["IssueUrl"]);
            // The URLs are built from the profile's Jira and TFS addresses, with project Alpha and
            // work item 2, the number that RecordErrors took from SW-2.
            Assert.Equal(host.Tfs.TfsUrl + "/Alpha/_workitems/edit/2", (string)second["WorkItemUrl"]);

            // Marking one error by its issue and work item sets the flag only on that row; the
            // mark-all post then sets it on the rest.
            Assert.True((bool)JObject.Parse(session.PostText("SyncError/MarkForForcedSynchronization/" + guid, ("issueKey", "SW-2"), ("workItemId", "2")))["success"]);
            Assert.Equal("SW-1=False SW-2=True", Forced(Errors()));
            session.PostText("SyncError/MarkAllForForcedSynchronization/" + guid);
            Assert.Equal("SW-1=True SW-2=True", Forced(Errors()));

            // One error is deleted by its issue and work item pair, and then the delete-all post
            // empties the list.
            Assert.True((bool)JObject.Parse(session.PostText("SyncError/DeleteSyncError/" + guid, ("issueKey", "SW-1"), ("workItemId", "1")))["success"]);
            Assert.Equal("SW-2", (string)Errors()["rows"].Single()["JiraIssueKey"]);
            session.PostText("SyncError/DeleteAllSyncErrors/" + guid);
            Assert.Equal(0, (int)Errors()["total"]);
        }

        /// <summary>
        /// Records a failed synchronization of each issue (paired with the work item of the same number) in the
        /// database of the site copy, as the synchronization does: the error is added to the profile's errors and saved.
        /// </summary>
        private void RecordErrors(string guid, string[] issues)
        {
            // The new domain uses the test assembly's folder and configuration file, so
            // DbContextProvider there reads that configuration.
            var domain = AppDomain.CreateDomain("site-database", null, new AppDomainSetup
            {
                ApplicationBase = Path.GetDirectoryName(typeof(MappingJobsTests).Assembly.Location),
                ConfigurationFile = typeof(MappingJobsTests).Assembly.Location + ".config",
            });
            // The domain is not unloaded: Mono's AppDomain.Unload can crash the test host while the program's threads run there.
            domain.SetData("DataDirectory", Path.Combine(host.Site, "App_Data"));
            // DataDirectory is the value that |DataDirectory| in a connection string resolves to,
            // so the errors go into the site's App_Data database that the web host reads.
            domain.SetData("profile", guid);
            // Only a string and a string array cross into the other domain.
            domain.SetData("issues", issues);
            // DoCallBack runs the static method inside the new domain, which reads these values
            // back with GetData.
            domain.DoCallBack(RecordErrorsInThisDomain);
        }

        private static void RecordErrorsInThisDomain()
        {
            // Runs in the second domain: the profile is found by its Guid, and each issue's JSON
            // is parsed again there.
            var guid = Guid.Parse((string)AppDomain.CurrentDomain.GetData("profile"));
            using (var context = DbContextProvider.GetContext())
            {
                var profile = context.Profiles.Single(p => p.Guid == guid);
                foreach (var issue in ((string[])AppDomain.CurrentDomain.GetData("issues")).Select(JObject.Parse))
                {
                    // Each error gets the issue JSON, a null second argument and the same
                    // SynchronizationException message.
                    var error = new SynchronizationError(issue, null, new SynchronizationException("Value 'Blocker' is not allowed for field 'priority'"));
                    // The work item id is the number after the dash, so SW-2 gives 2, and the
                    // WorkItemUrl check relies on that.
                    error.TfsWorkItemId = ((string)issue["key"]).Split('-')[1];
                    error.TfsWorkItemRevision = 1;
                    profile.SynchronizationErrors.Add(error);
                }
                // A single SaveChanges writes all the added errors together.
                context.SaveChanges();
            }
        }
    }
}
