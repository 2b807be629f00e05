using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.TeamFoundation.Core.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using Xunit;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models.Attachments;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models.Links;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Utils;

namespace Synchronizer.Tests
{
    /// <summary>
    /// The REST path of a cloud profile against the TFS stand-in. The connector itself (TfsConnectorFactory,
    /// TfsRestConnector) does not compile yet in this branch, so these go through the REST code that does: the
    /// connection the factory builds with performance tracking on, SafeVssConnection and the REST models.
    /// </summary>
    public class TfsRestTests : IClassFixture<TfsStandInFixture>
    {
        private readonly TfsStandInFixture tfs;

        public TfsRestTests(TfsStandInFixture tfs)
        {
            this.tfs = tfs;
        }

        private PerformanceDecoratedVssConnection Connect() =>
            new PerformanceDecoratedVssConnection(tfs.CollectionUri, new VssBasicCredential("ada@example.com", "personal-access-token"));

        /// <summary>A relation URL as RelationHelper writes it: {TfsUrl}/{TfsProject}/_apis/wit/workItems/{id}.</summary>
        private string WorkItemUrl(int id) => $"{tfs.TfsUrl}/{TfsStandInFixture.AlphaProjectId}/_apis/wit/workItems/{id}";

        private static JsonPatchOperation Field(Operation operation, string referenceName, object value) =>
            new JsonPatchOperation { Operation = operation, Path = $"/fields/{referenceName}", Value = value };

        private static async Task<int> CreateTask(WorkItemTrackingHttpClient client, string title, params JsonPatchOperation[] more)
        {
            var patch = new JsonPatchDocument { Field(Operation.Add, "System.Title", title) };
            patch.AddRange(more);
            var created = await client.CreateWorkItemAsync(patch, TfsStandInFixture.AlphaProjectId, "Task");
            return created.Id.Value;
        }

        [Fact]
        public async Task Work_item_is_created_updated_and_read_back_with_revisions_and_attachment()
        {
            var client = Connect().GetClient<WorkItemTrackingHttpClient>();
            Assert.IsType<PerformanceWorkItemTrackingHttpClient>(client);

            var id = await CreateTask(client, "Write the release notes");
            var content = Encoding.UTF8.GetBytes("notes for the release");
            var upload = await client.CreateAttachmentAsync(new MemoryStream(content), Guid.Parse(TfsStandInFixture.AlphaProjectId), "notes.txt");
            var updated = await client.UpdateWorkItemAsync(new JsonPatchDocument
            {
                Field(Operation.Replace, "System.Title", "Write the release notes for 2.0"),
                Field(Operation.Add, "System.State", "Active"),
                new JsonPatchOperation { Operation = Operation.Add, Path = "/relations/-", Value = new { rel = "AttachedFile", url = upload.Url, attributes = new { comment = "Attachment synchronized from Jira" } } },
            }, id);
            Assert.Equal(2, updated.Rev);

            var workItem = await client.GetWorkItemAsync(id, expand: WorkItemExpand.All);
            Assert.Equal(TfsStandInFixture.AlphaProjectId, workItem.ProjectId());
            Assert.Equal("Active", workItem.Fields["System.State"]);
            Assert.Equal(DateTimeKind.Utc, ((DateTime)workItem.Fields["System.ChangedDate"]).Kind);
            var attachment = Assert.Single(new TfsRestAttachmentCollection(workItem.Relations).OfType<TfsRestAttachment>());
            Assert.Equal("notes.txt", attachment.Name);
            Assert.Equal(content.Length, attachment.SizeInBytes);

            var revisions = await client.GetRevisionsAsync(id, 200, 0);
            Assert.Equal(new[] { "Write the release notes", "Write the release notes for 2.0" }, revisions.Select(r => (string)r.Fields["System.Title"]));
            Assert.Equal(new[] { "New", "Active" }, revisions.Select(r => (string)r.Fields["System.State"]));
        }

        [Fact]
        public async Task Work_item_is_linked_to_its_parent_and_commented()
        {
            var client = Connect().GetClient<WorkItemTrackingHttpClient>();
            var parent = await CreateTask(client, "Parent task");
            var child = await CreateTask(client, "Child task",
                new JsonPatchOperation { Operation = Operation.Add, Path = "/relations/-", Value = new { rel = "System.LinkTypes.Hierarchy-Reverse", url = WorkItemUrl(parent) } });
            await client.UpdateWorkItemAsync(new JsonPatchDocument { Field(Operation.Add, "System.History", "Synchronized from Jira") }, child);

            var workItem = await client.GetWorkItemAsync(child, expand: WorkItemExpand.All);
            var relation = Assert.Single(workItem.Relations);
            Assert.Equal(WorkItemUrl(parent), relation.Url);
            var relationType = (await client.GetRelationTypesAsync()).Single(t => t.ReferenceName == relation.Rel);
            Assert.True(new TfsWorkItemRelationType(relationType).IsSubtaskLinkType);

            var comments = await client.GetCommentsAsync(child, 1, 200);
            var comment = new TfsComment(Assert.Single(comments.Comments));
            Assert.Equal("Synchronized from Jira", comment.Text);
            Assert.Equal("Ada Admin", comment.Author);
            Assert.Equal(2, comment.Revision);
            Assert.False(comment.IsReferentialComment);
        }

        [Fact]
        public async Task Wiql_as_the_project_writes_it_selects_the_changed_items_of_the_mapped_types()
        {
            var client = Connect().GetClient<WorkItemTrackingHttpClient>();
            var since = DateTime.UtcNow.AddSeconds(-30);
            var active = await CreateTask(client, "Matches the filter", Field(Operation.Add, "System.AreaPath", "Alpha\\Backend"));
            await CreateTask(client, "Outside the area", Field(Operation.Add, "System.AreaPath", "Alpha\\Frontend"));

            // The form of WiqlQuery.ToString(): date window, the translated filters, the mapped types, the project.
            var wiql = "SELECT [System.Id], [System.Title] FROM WorkItems WHERE [System.ChangedDate] >= '" + since.ToString("yyyy-MM-ddTHH\\:mm\\:ssK") +
                       "' AND ([System.AreaPath] Under 'Alpha\\Backend' AND [System.Title] Contains 'filter') AND [System.WorkItemType] IN ('Task', 'Bug')" +
                       " AND [System.TeamProject] = 'Alpha' ORDER BY [System.ChangedDate] ASC";
            var result = await client.QueryByWiqlAsync(new Wiql { Query = wiql }, "Alpha", timePrecision: true, top: 50);
            Assert.Equal(new[] { active }, result.WorkItems.Select(w => w.Id));

            var badField = await Assert.ThrowsAsync<VssServiceException>(() => client.QueryByWiqlAsync(new Wiql { Query = wiql.Replace("System.Title", "Custom.Missing") }, "Alpha", timePrecision: true));
            Assert.Contains("Custom.Missing", badField.Message);
        }

        [Fact]
        public void Wrong_collection_url_is_refused()
        {
            using (var connection = new SafeVssConnection(new Uri(tfs.TfsUrl + "/WrongCollection"), new VssBasicCredential("ada@example.com", "personal-access-token")))
            {
                var error = Assert.Throws<VssServiceException>(() => connection.GetClient<ProjectHttpClient>().GetProjects().GetAwaiter().GetResult());
                Assert.Contains("WrongCollection", error.Message);
            }
        }

        [Fact]
        public void Performance_clients_are_handed_out_only_through_the_decorated_connection()
        {
            VssConnection connection = Connect();
            Assert.Equal(typeof(WorkItemTrackingHttpClient), connection.GetClient<WorkItemTrackingHttpClient>().GetType());
            Assert.IsType<PerformanceProjectHttpClient>(((PerformanceDecoratedVssConnection)connection).GetClient<ProjectHttpClient>());
        }
    }
}
