using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using ZaldaLor.Synchronizer.Db;
using ZaldaLor.Synchronizer.Services;

namespace Synchronizer.Tests
{
    /// <summary>
    /// Synchronization of a REST (Azure DevOps) profile between the Jira and TFS stand-ins, run as SynchronizationWorker
    /// runs it after a valid licence (SynchronizationFixture.RunPeriodic), on the SQLite database of the test host.
    /// </summary>
    [Collection("database")]
    public class SynchronizationTests : IClassFixture<SynchronizationFixture>, IDisposable
    {
        private readonly SynchronizationFixture sync;

        public SynchronizationTests(DatabaseFixture db, SynchronizationFixture sync)
        {
            this.sync = sync;
        }

        /// <summary>The profiles a test made go with their mappings, errors and synchronizations (the database is shared).</summary>
        public void Dispose()
        {
            sync.Jira.Store.Now = () => DateTime.UtcNow;
            sync.DeleteProfiles();
        }

        /// <summary>
        /// Sends one request and blocks on it, authenticated as admin:admin with Basic auth. A
        /// non-success status fails the test with the reply body as the message. An empty body
        /// returns null and any other body is parsed as a JSON object, so callers that ignore the
        /// reply still get the status check.
        /// </summary>
        private JObject JiraCall(HttpMethod method, string path, JObject body = null)
        {
            using var client = new HttpClient();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:admin")));
            var request = new HttpRequestMessage(method, sync.Jira.BaseUrl + path);
            if (body != null) request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            var response = client.SendAsync(request).Result;
            var text = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, text);
            return text.Length == 0 ? null : JObject.Parse(text);
        }

        /// <summary>
        /// Builds the fields of a new issue in project SW. A callers' extra fields such as
        /// priority, assignee or parent are merged in on top, so {"priority":{"name":"High"}} ends
        /// up as fields.priority. Returns the key from the create reply.
        /// </summary>
        private string NewJiraIssue(string type, string summary, string description = null, JObject more = null)
        {
            var fields = new JObject
            {
                ["project"] = new JObject { ["key"] = "SW" },
                ["issuetype"] = new JObject { ["name"] = type },
                ["summary"] = summary,
            };
            if (description != null) fields["description"] = description;
            if (more != null) fields.Merge(more);
            return (string)JiraCall(HttpMethod.Post, "/rest/api/2/issue", new JObject { ["fields"] = fields })["key"];
        }

        /// <summary>
        /// Single throws when no work item or more than one carries the key. Every lookup therefore
        /// also checks that a cycle created exactly one work item for the issue.
        /// </summary>
        private TfsServer.StoredWorkItem TfsItemOf(string key) =>
            sync.Tfs.WorkItems.Values.Single(w => (string)w.Fields["Custom.JiraKey"] == key);

        [Fact]
        public async Task Jira_issue_created_appears_in_TFS_with_mapped_type_state_and_fields()
        {
            var profile = sync.NewProfile("Jira to TFS");
            // A Reason mapping is left to the workflow: creation does not write the mapped Reason.
            var reason = sync.Profiles.AddMapping(profile, "priority", "System.Reason", CancellationToken.None);
            sync.Profiles.AddValueMappingToMapping(profile, reason, "High", "Duplicate", false);
            // The description is in Jira wiki markup. The asserts below expect each construct
            // turned into HTML: "h2." becomes <h2>, *open* becomes <b>, _page_ becomes <em>, "#
            // wait" becomes an <ol> item, and [docs|url] becomes an <a> element.
            var key = NewJiraIssue("Bug", "Login page hangs", "h2. Steps\n*open* the _page_\n# wait\nsee [docs|http://docs.example.test/]",
                new JObject { ["priority"] = new JObject { ["name"] = "High" } });

            await sync.RunPeriodic(profile);

            var item = TfsItemOf(key);
            Assert.Equal("Bug", (string)item.Fields["System.WorkItemType"]);
            Assert.Equal("New", (string)item.Fields["System.State"]);
            Assert.NotEqual("Duplicate", (string)item.Fields["System.Reason"]);
            Assert.Equal("Login page hangs", (string)item.Fields["System.Title"]);
            Assert.Contains("<h2>Steps</h2>", (string)item.Fields["System.Description"]);
            Assert.Contains("<b>open</b> the <em>page</em>", (string)item.Fields["System.Description"]);
            Assert.Contains("<ol>\n<li>wait</li>\n</ol>", (string)item.Fields["System.Description"]);
            Assert.Contains("see <a href=\"http://docs.example.test/\">docs</a>", (string)item.Fields["System.Description"]);
            // The work item's id is written back into the issue's customfield_10108, which is how
            // later cycles can pair the two.
            Assert.Equal(item.Id.ToString(), (string)JiraCall(HttpMethod.Get, "/rest/api/2/issue/" + key)["fields"]["customfield_10108"]);
        }

        [Fact]
        public async Task Change_made_in_TFS_comes_back_to_Jira_with_rich_text_as_wiki_markup()
        {
            var profile = sync.NewProfile("TFS to Jira");
            var key = NewJiraIssue("Bug", "Write the guide");
            // The first cycle creates the work item; the change below is made only after it
            // exists.
            await sync.RunPeriodic(profile);
            var item = TfsItemOf(key);

            // The change is made on the TFS side, so the next cycle must carry the title, state
            // and HTML description to Jira.
            sync.ChangeInTfs(item.Id, ("System.Title", "Write the user guide"), ("System.State", "Resolved"),
                ("System.Description", "<div>Cover <b>setup</b>:<ul><li>install</li></ul></div>"));
            await sync.RunPeriodic(profile);

            var fields = JiraCall(HttpMethod.Get, "/rest/api/2/issue/" + key)["fields"];
            Assert.Equal("Write the user guide", (string)fields["summary"]);
            Assert.Equal("Resolved", (string)fields["status"]["name"]);
            // Going the other way, <b>setup</b> becomes *setup* and an <li> inside a <ul> becomes
            // a "* install" bullet line.
            Assert.Contains("*setup*", (string)fields["description"]);
            Assert.Contains("* install", (string)fields["description"]);
        }

        [Fact]
        public async Task Jira_comment_and_attachment_follow_to_TFS()
        {
            var profile = sync.NewProfile("Comments and attachments");
            var key = NewJiraIssue("Bug", "Crash on save");
            await sync.RunPeriodic(profile);

            // Called before each Jira change that must be seen as newer than the work item's last
            // revision. The clock is set back to real time right after the change.
            sync.JiraAfterTfs();
            JiraCall(HttpMethod.Post, $"/rest/api/2/issue/{key}/comment", new JObject { ["body"] = "Seen on build 42" });
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:admin")));
                // Jira's attachment endpoint needs this header for multipart uploads.
                client.DefaultRequestHeaders.Add("X-Atlassian-Token", "no-check");
                var form = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes("stack trace")), "\"file\"", "\"crash.log\"" } };
                Assert.True(client.PostAsync($"{sync.Jira.BaseUrl}/rest/api/2/issue/{key}/attachments", form).Result.IsSuccessStatusCode);
            }
            sync.Jira.Store.Now = () => DateTime.UtcNow;
            await sync.RunPeriodic(profile);

            var item = TfsItemOf(key);
            Assert.Contains(item.Comments, c => c.Text.Contains("Seen on build 42"));
            // An attachment arrives as a relation of type AttachedFile whose attributes hold the
            // file name. The ?. lets relations without attributes simply fail the match instead of
            // throwing.
            Assert.Contains(item.Relations, r => (string)r["rel"] == "AttachedFile" && (string)r["attributes"]?["name"] == "crash.log");
        }

        /// <summary>
        /// Reads the stored error summaries through a fresh context, filtered by both profile and
        /// issue key. This keeps other tests' errors out of the result, since the database is
        /// shared.
        /// </summary>
        private string[] ErrorsOf(Guid profile, string key)
        {
            using var context = DbContextProvider.GetContext();
            return context.SynchronizationErrors.Where(e => e.SyncProfile.Guid == profile && e.JiraIssueKey == key).Select(e => e.ErrorSummary).ToArray();
        }

        [Fact]
        public async Task Value_without_mapping_records_a_sync_error_that_a_forced_resync_clears()
        {
            var profile = sync.NewProfile("Errors");
            // A priority mapping with one value pair, as the mappings page adds it.
            var mapping = sync.Profiles.AddMapping(profile, "priority", "Microsoft.VSTS.Common.Priority", CancellationToken.None);
            sync.Profiles.AddValueMappingToMapping(profile, mapping, "High", "1", false);
            var key = NewJiraIssue("Bug", "Slow search", more: new JObject { ["priority"] = new JObject { ["name"] = "High" } });
            // With the pair High -> 1, the first cycle creates the work item without errors.
            await sync.RunPeriodic(profile);

            // Changed later than the work item's last revision to a priority no pair maps.
            sync.JiraAfterTfs();
            JiraCall(HttpMethod.Put, "/rest/api/2/issue/" + key, new JObject { ["fields"] = new JObject { ["priority"] = new JObject { ["name"] = "Low" } } });
            sync.Jira.Store.Now = () => DateTime.UtcNow;
            // Low has no value pair, so this cycle is expected to leave at least one error for the
            // issue.
            await sync.RunPeriodic(profile);
            Assert.NotEmpty(ErrorsOf(profile.Guid, key));

            // The profile is read again so the pair is added to its stored state rather than to
            // the copy made before the cycles.
            sync.Profiles.AddValueMappingToMapping(sync.Profiles.Get(profile.Guid), mapping, "Low", "4", false);
            // The forced re-sync (SyncError page) runs in a later cycle, when the issue is older than the last scan.
            sync.Profiles.UpdateLastScanDates(sync.Profiles.Get(profile.Guid), DateTime.Now.AddMinutes(2), true);
            sync.Profiles.MarkAllForForcedSynchronization(profile);
            await sync.RunPeriodic(profile);

            Assert.Empty(ErrorsOf(profile.Guid, key));
            // Priority 4 can only come from the pair Low -> 4 added above, which shows that the
            // forced cycle used the new mapping.
            Assert.Equal(4, (int)TfsItemOf(key).Fields["Microsoft.VSTS.Common.Priority"]);
        }

        [Fact]
        public async Task Jira_subtask_becomes_a_TFS_child_of_its_parent()
        {
            var profile = sync.NewProfile("Subtasks");
            var parent = NewJiraIssue("Bug", "Checkout fails");
            await sync.RunPeriodic(profile);

            var child = NewJiraIssue("Sub-task", "Add a retry", more: new JObject { ["parent"] = new JObject { ["key"] = parent } });
            // The subtask is created only after its parent has a work item, so the second cycle
            // can link the two.
            await sync.RunPeriodic(profile);

            var item = TfsItemOf(child);
            // The Jira type Sub-task is expected to arrive as a TFS Task.
            Assert.Equal("Task", (string)item.Fields["System.WorkItemType"]);
            // The child points at its parent through a Hierarchy-Reverse relation. If the parent's
            // work item id were 12, the relation URL would end in "/12".
            Assert.Contains(item.Relations, r => (string)r["rel"] == "System.LinkTypes.Hierarchy-Reverse" && ((string)r["url"]).EndsWith("/" + TfsItemOf(parent).Id));
        }

        [Fact]
        public async Task Jira_issue_link_becomes_a_TFS_link_of_the_mapped_type()
        {
            var profile = sync.NewProfile("Links");
            // The link type pair, as the profile API's links mapping adds it (Relates <-> Related).
            sync.Links.AddLinksTypeMapping(profile, new ZaldaLor.Synchronizer.Domain.Entity.ItemsLinkTypesMapping { JiraLinkType = 10001, TfsLinkType = "System.LinkTypes.Related" });
            var first = NewJiraIssue("Bug", "Export is slow");
            var second = NewJiraIssue("Bug", "Import is slow");
            await sync.RunPeriodic(profile);

            sync.JiraAfterTfs();
            // The link is made after both issues already have work items. first is the inward
            // issue and second the outward one, so the TFS relation is expected on first's work
            // item, pointing at second.
            JiraCall(HttpMethod.Post, "/rest/api/2/issueLink", new JObject
            {
                ["type"] = new JObject { ["name"] = "Relates" }, ["inwardIssue"] = new JObject { ["key"] = first }, ["outwardIssue"] = new JObject { ["key"] = second },
            });
            sync.Jira.Store.Now = () => DateTime.UtcNow;
            await sync.RunPeriodic(profile);

            Assert.Contains(TfsItemOf(first).Relations, r => (string)r["rel"] == "System.LinkTypes.Related" && ((string)r["url"]).EndsWith("/" + TfsItemOf(second).Id));
        }

        [Fact]
        public async Task Jira_user_reaches_TFS_through_the_user_mapping()
        {
            var profile = sync.NewProfile("Users");
            // Saving the profile (its settings page) gives it the users mapping configuration.
            sync.Profiles.Save(profile);
            // Read again to pick up the UserMappingsConfigurationId set by Save. Value below
            // throws if Save did not set it.
            profile = sync.Profiles.Get(profile.Guid);
            sync.Profiles.AddMapping(profile, "assignee", "System.AssignedTo", CancellationToken.None);
            // The pair the users mapping API stores (Jira username -> TFS display name).
            new ZaldaLor.Synchronizer.Tfs4jira2.Repositories.UserMappingRepository().Save(profile.UserMappingsConfigurationId.Value,
                new ZaldaLor.Synchronizer.Domain.Entity.UserMapping { JiraUsername = "jdoe", JiraDisplayName = "John Doe", TfsUserDisplayName = "Bo Builder" });
            var key = NewJiraIssue("Bug", "Wrong totals", more: new JObject { ["assignee"] = new JObject { ["name"] = "jdoe" } });

            await sync.RunPeriodic(profile);

            // ToString plus Contains accepts any JSON form of the field that carries the mapped
            // display name.
            Assert.Contains("Bo Builder", TfsItemOf(key).Fields["System.AssignedTo"].ToString());
        }

        [Fact]
        public async Task On_premises_profile_synchronizes_both_ways_through_the_SOAP_connector()
        {
            // Unlike the other tests, this profile is not hosted, and per the test name its work
            // items go through the SOAP connector.
            var profile = sync.NewProfile("On-premises", hostedTfs: false);
            var key = NewJiraIssue("Bug", "Badge reader offline");
            await sync.RunPeriodic(profile);
            var item = TfsItemOf(key);
            // Comparing one tuple reports both the type and the title when either is wrong.
            Assert.Equal(("Bug", "Badge reader offline"), ((string)item.Fields["System.WorkItemType"], (string)item.Fields["System.Title"]));

            sync.ChangeInTfs(item.Id, ("System.Title", "Badge reader offline in hall B"));
            await sync.RunPeriodic(profile);

            Assert.Equal("Badge reader offline in hall B", (string)JiraCall(HttpMethod.Get, "/rest/api/2/issue/" + key)["fields"]["summary"]);

            // A work item without a Jira key yet (its key field unset) becomes a new Jira issue.
            var fresh = sync.NewInTfs("Bug", "Door sensor from TFS");
            await sync.RunPeriodic(profile);
            // The new Jira key is written into the work item's Custom.JiraKey, and that key is
            // used to fetch the issue the cycle created.
            Assert.Equal("Door sensor from TFS", (string)JiraCall(HttpMethod.Get, "/rest/api/2/issue/" + (string)sync.Tfs.Get(fresh).Fields["Custom.JiraKey"])["fields"]["summary"]);
        }

        [Fact]
        public async Task Jira_sprint_becomes_the_TFS_iteration_path()
        {
            var profile = sync.NewProfile("Sprints");
            var mapping = sync.Profiles.AddMapping(profile, "customfield_10106", "System.IterationPath", CancellationToken.None);
            // The mapped value is the sprint name as Jira shows it, and TFS receives a
            // backslash-separated iteration path.
            sync.Profiles.AddValueMappingToMapping(profile, mapping, "SW Sprint 2", "Alpha\\Release 1\\Sprint 2", false);
            var key = NewJiraIssue("Bug", "Cart total rounding");
            // The issue is moved into sprint 2 through the agile API before the first cycle, so
            // creation already carries the sprint.
            JiraCall(HttpMethod.Post, "/rest/agile/1.0/sprint/2/issue", new JObject { ["issues"] = new JArray(key) });

            await sync.RunPeriodic(profile);

            Assert.Equal("Alpha\\Release 1\\Sprint 2", (string)TfsItemOf(key).Fields["System.IterationPath"]);
        }

        [Fact]
        public async Task Jira_remote_link_becomes_a_TFS_hyperlink()
        {
            var profile = sync.NewProfile("Remote links");
            // The profile page's hyperlinks direction (TfsController.SetRemoteLinksMappingMode): both ways.
            profile.RemoteLinksMappingMode = 3;
            sync.Profiles.Save(profile);
            var key = NewJiraIssue("Bug", "Docs link broken");
            await sync.RunPeriodic(profile);

            sync.JiraAfterTfs();
            // A remote link with a URL and a title; the assert below expects a TFS Hyperlink
            // relation with the same URL.
            JiraCall(HttpMethod.Post, $"/rest/api/2/issue/{key}/remotelink", new JObject { ["object"] = new JObject { ["url"] = "https://docs.example.com/setup", ["title"] = "Setup guide" } });
            sync.Jira.Store.Now = () => DateTime.UtcNow;
            await sync.RunPeriodic(profile);

            Assert.Contains(TfsItemOf(key).Relations, r => (string)r["rel"] == "Hyperlink" && (string)r["url"] == "https://docs.example.com/setup");
        }

        [Fact]
        public async Task TFS_work_item_and_its_child_appear_in_Jira_as_issue_and_subtask()
        {
            var profile = sync.NewProfile("TFS hierarchy");
            // This cycle runs before any work item exists, so both items below are made after the
            // profile's first scan.
            await sync.RunPeriodic(profile);
            var parent = sync.NewInTfs("Bug", "Fresh from TFS");
            // The child refers to its parent through a Hierarchy-Reverse relation with the
            // parent's work item URL, the same form the Jira-to-TFS subtask test expects.
            var child = sync.NewInTfs("Task", "Child from TFS", new JObject { ["rel"] = "System.LinkTypes.Hierarchy-Reverse", ["url"] = sync.Tfs.BaseUrl + "_apis/wit/workItems/" + parent });

            await sync.RunPeriodic(profile);

            var parentKey = (string)sync.Tfs.Get(parent).Fields["Custom.JiraKey"];
            Assert.Equal("Fresh from TFS", (string)JiraCall(HttpMethod.Get, "/rest/api/2/issue/" + parentKey)["fields"]["summary"]);
            var childFields = JiraCall(HttpMethod.Get, "/rest/api/2/issue/" + (string)sync.Tfs.Get(child).Fields["Custom.JiraKey"])["fields"];
            // The child must come out as a subtask whose parent key is the key created for the
            // parent work item.
            Assert.Equal((parentKey, "Child from TFS"), ((string)childFields["parent"]?["key"], (string)childFields["summary"]));
        }

        [Fact]
        public async Task Initial_sync_copies_the_Jira_projects_issues_to_TFS_and_reports_progress()
        {
            var profile = sync.NewProfile("Initial Jira to TFS");
            // Issues last changed half an hour ago (JQL dates are whole minutes).
            sync.Jira.Store.Now = () => DateTime.UtcNow.AddMinutes(-30);
            var keys = new[] { NewJiraIssue("Bug", "Old bug one"), NewJiraIssue("Bug", "Old bug two") };
            sync.Jira.Store.Now = () => DateTime.UtcNow;

            // In this test, true selects Jira to TFS. The window runs from 40 to 20 minutes ago in
            // local time, which covers the issues stamped 30 minutes ago with a margin for
            // whole-minute JQL dates.
            sync.StartInitial(profile, true, DateTime.Now.AddMinutes(-40), DateTime.Now.AddMinutes(-20));
            await sync.RunInitial(profile);

            var done = sync.Profiles.Get(profile.Guid);
            Assert.Equal(InitialSynchronizationStatus.StoppedDone, done.InitialSyncStatus);
            // The tuple is (total, processed, synchronized, errors): both issues are found, both
            // processed, both synchronized, and none fail.
            Assert.Equal((2, 2, 2, 0), (done.InitialSyncIssuesTotal, done.InitialSyncIssuesProcessed, done.InitialSyncIssuesSynchronized, done.InitialSyncIssuesErrors));
            Assert.Equal(new[] { "Old bug one", "Old bug two" }, keys.Select(k => (string)TfsItemOf(k).Fields["System.Title"]));
        }

        [Fact]
        public async Task Initial_sync_copies_the_TFS_projects_work_items_to_Jira_and_reports_progress()
        {
            var profile = sync.NewProfile("Initial TFS to Jira");
            // After every earlier change in the stand-in (which stamps a burst of revisions ahead of the clock).
            var from = sync.Tfs.NextStamp().ToLocalTime();
            var ids = new[] { "First old task", "Second old task" }.Select(title => sync.NewInTfs("Task", title)).ToArray();
            // The window ends now by the stand-in's clock, as the page's end date must.
            sync.StartInitial(profile, false, from, sync.Tfs.NextStamp().ToLocalTime());
            await sync.RunInitial(profile);

            var done = sync.Profiles.Get(profile.Guid);
            Assert.Equal(InitialSynchronizationStatus.StoppedDone, done.InitialSyncStatus);
            Assert.Equal((2, 2, 2, 0), (done.InitialSyncWorkItemsTotal, done.InitialSyncWorkItemsProcessed, done.InitialSyncWorkItemsSynchronized, done.InitialSyncWorkItemsErrors));
            foreach (var id in ids)
            {
                var key = (string)sync.Tfs.Get(id).Fields["Custom.JiraKey"];
                // Each work item's title must match the summary of the Jira issue whose key was
                // written back into it.
                Assert.Equal((string)sync.Tfs.Get(id).Fields["System.Title"], (string)JiraCall(HttpMethod.Get, "/rest/api/2/issue/" + key)["fields"]["summary"]);
            }
        }
    }
}
