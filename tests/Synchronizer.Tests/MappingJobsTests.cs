using System;
using System.IO;
using System.Net.Http;
using System.Text;
using Xunit;

namespace Synchronizer.Tests
{
    [Collection("web host")]
    public class MappingJobsTests
    {
        private readonly WebHostFixture host;

        public MappingJobsTests(WebHostFixture host)
        {
            this.host = host;
        }

        private string CreateProfile(WebSession session, string name)
        {
            var answer = session.PostText("Tfs/AddNewSyncProfile", ("name", name), ("interval", "60"),
                ("jiraurl", host.JiraUrl), ("jirauser", "admin"), ("jirapassword", "admin"), ("jiraproject", "SW"),
                ("jiratfscfid", "customfield_10108"), ("jiraondemand", "false"),
                ("tfsurl", host.Tfs.TfsUrl), ("tfsuser", "ada@example.com"), ("tfsdomain", ""), ("tfspassword", "personal-access-token"),
                ("tfscollectionid", "DefaultCollection"), ("tfsproject", "Alpha"), ("tfsjiracfname", "Custom.JiraKey"),
                ("hostedtfs", "true"), ("enabled", "false"));
            File.AppendAllText("/tmp/r16/explore.txt", "AddNewSyncProfile: " + answer + "\n");
            return answer;
        }

        [Fact]
        public void Explore()
        {
            var session = host.SignIn();
            var p = CreateProfile(session, "explore");
            var guid = Newtonsoft.Json.Linq.JObject.Parse(p)["guid"]?.ToString();
            void Log(string what, string text) => File.AppendAllText("/tmp/r16/explore.txt", what + ": " + (text.Length > 1500 ? text.Substring(0, 1500) : text) + "\n");
            foreach (var action in new[] { "GetAllFields", "GetMappedFields", "GetTypeMapping", "GetStateMapping", "GetSubtaskMapping", "GetLinkTypes", "GetActiveDirectoryConfiguration" })
                Log(action, session.PostText("Tfs/" + action, ("guid", guid)));
            foreach (var path in new[] { "mappings/fields", "mappings/fields/contains-user-mapping", "mappings/users", "mappings/users/defaults", "mappings/links", "mappings/links/availableValues", "mappings/hierarchy", "filters" })
                Log(path, session.Client.GetAsync($"api/profiles/{guid}/{path}").Result.Content.ReadAsStringAsync().Result);
            Log("links view", session.GetText($"Profiles/{guid}/mappings/links"));
            Log("syncerror", session.GetText($"SyncError/Index/{guid}"));
            Log("getsyncerrors", session.GetText($"SyncError/GetSyncErrors/{guid}"));
            Log("filters/test jql", session.Client.PostAsync($"api/profiles/{guid}/filters/test", new StringContent("{\"query\":\"project = SW\",\"type\":\"Jql\"}", Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);
            Log("filters/test wiql", session.Client.PostAsync($"api/profiles/{guid}/filters/test", new StringContent("{\"query\":\"[System.WorkItemType] = 'Bug'\",\"type\":\"Wiql\"}", Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);
        }
    }
}
