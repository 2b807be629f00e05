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
        private readonly WebHostFixture host;

        public MappingJobsTests(WebHostFixture host)
        {
            this.host = host;
        }

        /// <summary>A classic-editor profile: Jira project SW, cloud TFS project Alpha.</summary>
        private string CreateProfile(WebSession session, string name)
        {
            var answer = JObject.Parse(session.PostText("Tfs/AddNewSyncProfile", ("name", name), ("interval", "60"),
                ("jiraurl", host.JiraUrl), ("jirauser", "admin"), ("jirapassword", "admin"), ("jiraproject", "SW"),
                ("jiratfscfid", "customfield_10108"), ("jiraondemand", "false"),
                ("tfsurl", host.Tfs.TfsUrl), ("tfsuser", "ada@example.com"), ("tfsdomain", ""), ("tfspassword", "personal-access-token"),
                ("tfscollectionid", "DefaultCollection"), ("tfsproject", TfsStandInFixture.AlphaProjectId), ("tfsjiracfname", "Custom.JiraKey"),
                ("hostedtfs", "true"), ("enabled", "false")));
            Assert.True((bool)answer["success"], (string)answer["msg"]);
            return (string)answer["guid"];
        }

        private static JObject Post(WebSession session, string action, string guid, params (string Name, string Value)[] form) =>
            JObject.Parse(session.PostText("Tfs/" + action, new[] { ("guid", guid) }.Concat(form).ToArray()));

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
            Assert.Equal(new[] { "Closed>Closed", "Open>New", "Resolved>Resolved" }, states);
            Assert.Equal(new[] { "Bug>Bug", "Task>Task" }, Post(session, "GetTypeMapping", guid)["result"]["valueMappings"].Select(v => (string)v["jira"] + ">" + (string)v["tfs"]));
            Assert.Equal("Sub-task>Task", Post(session, "GetSubtaskMapping", guid)["result"]["valueMappings"].Select(v => (string)v["jira"] + ">" + (string)v["tfs"]).Single());
            Assert.Contains("Microsoft.VSTS.Common.Priority", Post(session, "GetAllFields", guid)["result"]["tfsFields"].Select(f => (string)f["Key"]));
            Assert.Equal("System.LinkTypes.Hierarchy", (string)Post(session, "GetLinkTypes", guid)["result"]["LinkTypes"].Single()["ReferenceName"]);

            // A field that only one of the mapped work item types has cannot be mapped.
            Assert.Contains("Cannot find field Microsoft.VSTS.Common.Severity on work item type Task",
                (string)Post(session, "MapFields", guid, ("jira", "customfield_10103"), ("tfs", "Microsoft.VSTS.Common.Severity"))["error"]);

            var priority = (string)Post(session, "MapFields", guid, ("jira", "priority"), ("tfs", "Microsoft.VSTS.Common.Priority"))["result"]["id"];
            var metadata = Post(session, "GetMapping", guid, ("mappingid", priority))["result"];
            Assert.Equal(new[] { "1", "2", "3", "4" }, metadata["tfsMetadata"]["AllowedValues"].Select(v => (string)v["Value"]));
            Assert.Equal(new[] { "Highest", "High", "Medium", "Low", "Lowest" }, metadata["jiraMetadata"]["AllowedValues"].Select(v => (string)v["Value"]));
            Assert.Equal(2, (int)metadata["mode"]);

            Post(session, "MapValues", guid, ("mappingid", priority), ("jira", "Highest"), ("tfs", "1"));
            var values = Post(session, "MapValues", guid, ("mappingid", priority), ("jira", "High"), ("tfs", "1"), ("allowDuplicates", "true"))["result"]["mappings"];
            var high = (string)values.Single(v => (string)v["jira"] == "High")["id"];
            Assert.True((bool)Post(session, "SetDefaultValueMapping", guid, ("mappingid", priority), ("id", high))["success"]);
            var afterDefault = JObject.Parse(session.PostText("Tfs/GetMappedValues", ("guid", guid), ("mappingid", priority)))["result"]["mappings"];
            Assert.Equal(new[] { "High", "Highest" }, afterDefault.Select(v => (string)v["jira"]));
            Assert.True((bool)afterDefault.Single(v => (string)v["jira"] == "High")["isFromDefault"]);
            Post(session, "UnmapValues", guid, ("mappingid", priority), ("id", high));
            Assert.Equal("Highest", (string)Post(session, "GetMappedValues", guid, ("mappingid", priority))["result"]["mappings"].Single()["jira"]);

            Post(session, "SetFieldDefault", guid, ("mappingid", priority), ("what", "tfs"), ("value", "Medium"));
            Post(session, "SetMappingDirection", guid, ("mappingid", priority), ("direction", "1"));
            var priorityMapping = Mapping(Post(session, "GetMappedFields", guid), "priority");
            Assert.Equal("Medium", (string)priorityMapping["tfsDefault"]);
            Assert.Equal(1, (int)priorityMapping["direction"]);

            // The same mappings through the REST API.
            var (status, body) = Api(session, HttpMethod.Get, guid, "mappings/fields");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains(JObject.Parse(body)["Mappings"], m => (string)m["JiraField"] == "priority" && (string)m["TfsField"] == "Microsoft.VSTS.Common.Priority");
            (status, body) = Api(session, HttpMethod.Post, guid, "mappings/fields?jiraField=customfield_10100&tfsField=System.Tags");
            Assert.Equal(HttpStatusCode.OK, status);
            var notes = (string)JObject.Parse(body)["Id"];
            Assert.Equal(HttpStatusCode.OK, Api(session, HttpMethod.Put, guid, $"mappings/fields/{notes}/default").Status);
            Assert.Equal("false", Api(session, HttpMethod.Get, guid, "mappings/fields/contains-user-mapping").Body);
            (status, body) = Api(session, HttpMethod.Delete, guid, $"mappings/fields/{notes}");
            Assert.DoesNotContain(JObject.Parse(body)["Mappings"], m => (string)m["JiraField"] == "customfield_10100");

            Post(session, "UnmapFields", guid, ("id", priority));
            Assert.DoesNotContain(Post(session, "GetMappedFields", guid)["result"]["mappings"], m => (string)m["jira"] == "priority");
            Post(session, "MapFields", guid, ("jira", "priority"), ("tfs", "Microsoft.VSTS.Common.Priority"));
            Assert.True((bool)Post(session, "SetDefaultMappings", guid)["success"]);
            Assert.Equal(new[] { "###TFS4JIRA###.JIRA.Status", "###TFS4JIRA###.JIRA.subtask.issuetype", "description", "issuetype", "summary" },
                Post(session, "GetMappedFields", guid)["result"]["mappings"].Select(m => (string)m["jira"]));
        }
    }
}
