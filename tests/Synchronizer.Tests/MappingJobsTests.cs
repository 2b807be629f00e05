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
                ("tfscollectionid", "DefaultCollection"), ("tfsproject", TfsStandInFixture.AlphaProjectId), ("tfsjiracfname", "Custom.JiraKey"),
                ("hostedtfs", "true"), ("enabled", "false"));
            File.AppendAllText("/tmp/r16/explore.txt", "AddNewSyncProfile: " + answer + "\n");
            return answer;
        }

        [Fact]
        public void Explore()
        {
            var session = host.SignIn();
            File.AppendAllText("/tmp/r16/explore.txt", session.PostText("Home/SetLogLevel", ("level", "DEBUG")));
            System.Threading.Thread.Sleep(3000);
            var p = CreateProfile(session, "explore");
            var guid = Newtonsoft.Json.Linq.JObject.Parse(p)["guid"]?.ToString();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            System.Threading.Tasks.Task.Run(() => { System.Threading.Thread.Sleep(15000); System.Diagnostics.Process.Start("kill", "-QUIT " + File.ReadAllText("/tmp/r16pid-fastcgi-mono-server4")).WaitForExit(); });
            File.AppendAllText("/tmp/r16/explore.txt", "U1 " + session.PostText("Tfs/UpdateSyncProfile", ("guid", guid), ("name", "explore"), ("jiraurl", host.JiraUrl), ("jirauser", "admin"), ("jiraproject", "SW"),
                ("jiratfscfid", "customfield_10108"), ("tfsurl", host.Tfs.TfsUrl), ("tfsuser", "ada@example.com"), ("tfsdomain", ""), ("tfscollectionid", "DefaultCollection"), ("tfsproject", TfsStandInFixture.AlphaProjectId), ("tfsjiracfname", "Custom.JiraKey"), ("hostedtfs", "true")) + sw.Elapsed + "\n");
            File.AppendAllText("/tmp/r16/explore.txt", "AD " + session.PostText("Tfs/SetActiveDirectoryConfiguration", ("guid", guid), ("host", "x"), ("enabled", "false")) + sw.Elapsed + "\n");
            return;
            void Log(string what, string text) { if (text.Contains("exceptionMessage")) text = System.Text.RegularExpressions.Regex.Replace(text.Substring(text.IndexOf("<body")), "<[^>]+>", " "); File.AppendAllText("/tmp/r16/explore.txt", what + ": " + (text.Length > 3000 ? text.Substring(0, 3000) : text) + "\n"); }
            string Api(HttpMethod m, string path, string json = null) { var r = new HttpRequestMessage(m, $"api/profiles/{guid}/{path}"); if (json != null) r.Content = new StringContent(json, Encoding.UTF8, "application/json"); var a = session.Client.SendAsync(r).Result; return (int)a.StatusCode + " " + a.Content.ReadAsStringAsync().Result; }
            Log("GetMappedFields", session.PostText("Tfs/GetMappedFields", ("guid", guid)));
            Log("MapFields", session.PostText("Tfs/MapFields", ("guid", guid), ("jira", "customfield_10103"), ("tfs", "Microsoft.VSTS.Common.Severity")));
            Log("MapFields2", session.PostText("Tfs/MapFields", ("guid", guid), ("jira", "priority"), ("tfs", "Microsoft.VSTS.Common.Priority")));
            Log("GetMapping 1", session.PostText("Tfs/GetMapping", ("guid", guid), ("mappingid", "6")));
            Log("GetMapping 7", session.PostText("Tfs/GetMapping", ("guid", guid), ("mappingid", "7")));
            Log("GetAvailableFieldValues", session.PostText("Tfs/GetAvailableFieldValues", ("guid", guid), ("mappingid", "6")));
            Log("MapValues", session.PostText("Tfs/MapValues", ("guid", guid), ("mappingid", "6"), ("jira", "Critical"), ("tfs", "1 - Critical")));
            Log("GetMappedValues", session.PostText("Tfs/GetMappedValues", ("guid", guid), ("mappingid", "6")));
            Log("UpdateSyncProfile", session.PostText("Tfs/UpdateSyncProfile", ("guid", guid), ("name", "explore"), ("jiraurl", host.JiraUrl), ("jirauser", "admin"), ("jiraproject", "SW"),
                ("jiratfscfid", "customfield_10108"), ("tfsurl", host.Tfs.TfsUrl), ("tfsuser", "ada@example.com"), ("tfsdomain", ""), ("tfscollectionid", "DefaultCollection"), ("tfsproject", TfsStandInFixture.AlphaProjectId), ("tfsjiracfname", "Custom.JiraKey"), ("hostedtfs", "true")));
            Log("users", Api(HttpMethod.Get, "mappings/users"));
            Log("users/jira", Api(HttpMethod.Get, "mappings/users/jira/John"));
            Log("users post", Api(HttpMethod.Post, "mappings/users", "{\"JiraUserToMap\":{\"Key\":\"jdoe\",\"DisplayName\":\"John Doe\"},\"TfsUserToMap\":{\"Key\":\"bo@example.com\",\"DisplayName\":\"Bo Builder\"}}"));
            Log("users email", Api(HttpMethod.Post, "mappings/users/attempt-map-by-email"));
            Log("users defaults", Api(HttpMethod.Get, "mappings/users/defaults"));
            Log("users defaults put", Api(HttpMethod.Put, "mappings/users/defaults", "{\"JiraUserToMap\":{\"Key\":\"admin\",\"DisplayName\":\"Ada Admin\"},\"TfsUserToMap\":{\"Key\":\"-error-\",\"DisplayName\":\"Raise error\"}}"));
            Log("users defaults", Api(HttpMethod.Get, "mappings/users/defaults"));
            Log("links post", Api(HttpMethod.Post, "mappings/links/values", "{\"JiraLinkType\":10000,\"TfsLinkType\":\"System.LinkTypes.Dependency\"}"));
            Log("links", Api(HttpMethod.Get, "mappings/links"));
            Log("hier post", Api(HttpMethod.Post, "mappings/hierarchy", "{\"Enabled\":true,\"JiraLinkId\":10001,\"UseEpicLinks\":false,\"JiraLinkIsInverted\":true}"));
            Log("hier", Api(HttpMethod.Get, "mappings/hierarchy"));
            Log("filters", Api(HttpMethod.Get, "filters"));
            Log("filters/test jql", Api(HttpMethod.Post, "filters/test", "{\"query\":\"issuetype = Bug\",\"type\":\"Jql\"}"));
            Log("filters/test jql bad", Api(HttpMethod.Post, "filters/test", "{\"query\":\"nosuchfield = Bug\",\"type\":\"Jql\"}"));
            Log("filters/test wiql", Api(HttpMethod.Post, "filters/test", "{\"query\":\"[System.WorkItemType] = 'Bug'\",\"type\":\"Wiql\"}"));
            Log("filters/test wiql bad", Api(HttpMethod.Post, "filters/test", "{\"query\":\"[System.WorkItemType] = = 'Bug'\",\"type\":\"Wiql\"}"));
            Log("filters post", Api(HttpMethod.Post, "filters", "{\"jiraFilteringEnabled\":true,\"jqlFilterText\":\"issuetype = Bug\",\"azureFilteringEnabled\":true,\"wiqlFilterText\":\"[System.WorkItemType] = 'Bug'\"}"));
            Log("filters", Api(HttpMethod.Get, "filters"));
            foreach (var f in Directory.GetFiles(Path.Combine(host.Site, "App_Data/log"))) File.Copy(f, "/tmp/r16/" + Path.GetFileName(f), true);
            Log("getsyncerrors", session.GetText($"SyncError/GetSyncErrors/{guid}"));
        }
    }
}
