using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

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
        public void Dispose() => sync.DeleteProfiles();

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

        [Fact]
        public async Task Jira_issue_created_appears_in_TFS_with_mapped_type_state_and_fields()
        {
            var profile = sync.NewProfile("Jira to TFS");
            var created = JiraCall(HttpMethod.Post, "/rest/api/2/issue", new JObject
            {
                ["fields"] = new JObject
                {
                    ["project"] = new JObject { ["key"] = "SW" },
                    ["issuetype"] = new JObject { ["name"] = "Bug" },
                    ["summary"] = "Login page hangs",
                    ["description"] = "Steps: open the page",
                }
            });
            var key = (string)created["key"];

            await sync.RunPeriodic(profile);

            var item = sync.Tfs.WorkItems.Values.Single(w => (string)w.Fields["Custom.JiraKey"] == key);
            Assert.Equal("Bug", (string)item.Fields["System.WorkItemType"]);
            Assert.Equal("New", (string)item.Fields["System.State"]);
            Assert.Equal("Login page hangs", (string)item.Fields["System.Title"]);
        }
    }
}
