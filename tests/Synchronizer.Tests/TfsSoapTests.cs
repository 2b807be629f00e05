using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using TfsServer;
using Xunit;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Models.Attachments;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Models.Links;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Sources;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Sources.Links;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Tfs;

namespace Synchronizer.Tests
{
    /// <summary>The on-premises (SOAP object model) path of the project against the TFS stand-in on a free loopback port.</summary>
    public class TfsSoapTests : IDisposable
    {
        private const string CollectionId = "5f0c8a43-2d8e-4b57-9d1c-3a4e6f7b8c90";
        private const string AlphaId = "0a1b2c3d-4e5f-4a6b-8c7d-9e0f1a2b3c4d";

        private readonly TfsStandIn server;
        private readonly TfsCredentials credentials;

        public TfsSoapTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new TfsStandIn(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tfsserver.json"));
            server.Start();
            credentials = new TfsCredentials(false, server.BaseUrl, "ada@example.com", "EXAMPLE", "secret", CollectionId);
        }

        public void Dispose() => server.Dispose();

        private WorkItemStore OpenStore() => new TfsWorkItemStore(CollectionId, new TfsSoapConnectionFactory().Create(credentials)).WorkItemStore;

        [Fact]
        public void WorkItemIsCreatedUpdatedQueriedAndReadBackWithRevisionsAndAttachments()
        {
            var configurationServer = new TfsSoapConnectionFactory().Create(credentials);
            var project = new TfsSoapProjectsSource(CollectionId, configurationServer).GetProjectById(AlphaId);
            var store = new TfsWorkItemStore(CollectionId, configurationServer).WorkItemStore;

            var workItem = new WorkItem(store.Projects[project.Name].WorkItemTypes["Bug"]);
            var fields = new TfsSoapFields(workItem.Fields);
            fields["System.Title"] = "Printer jams";
            workItem.Save();

            new TfsSoapFields(workItem.Fields)["System.Title"] = "Printer jams on A3";
            workItem.History = "Seen on the second floor";
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "paper tray log");
            new TfsSoapAttachmentCollection(workItem.Attachments, project.Id).Add(new TfsSoapAttachment(file, project.Id));
            workItem.Save(SaveFlags.MergeAll);

            var found = new Query(store, "SELECT [System.Id] FROM WorkItems WHERE [System.TeamProject] = 'Alpha' AND [System.Title] = 'Printer jams on A3'")
                .RunQuery().Cast<WorkItem>().Select(item => item.Id).ToList();
            Assert.Equal(new[] { workItem.Id }, found);

            var readBack = OpenStore().GetWorkItem(workItem.Id);
            var revisions = readBack.Revisions.Cast<Revision>().Select(revision => new TfsSoapRevision(revision)).ToList();
            Assert.Equal(new[] { 1, 2 }, revisions.Select(revision => revision.Rev));
            Assert.Equal("Seen on the second floor", revisions[1].History);
            Assert.Equal("Printer jams", readBack.Revisions.First().Fields["System.Title"].Value);
            Assert.Equal("Printer jams on A3", new TfsSoapFields(readBack.Fields)["System.Title"]);

            var attachment = new TfsSoapAttachmentCollection(readBack.Attachments, project.Id).Single();
            Assert.Equal(Path.GetFileName(file), attachment.Name);
            Assert.Equal("paper tray log".Length, attachment.SizeInBytes);
            using (var client = new WebClient { Credentials = new NetworkCredential(credentials.User, credentials.Password, credentials.Domain) })
            {
                Assert.Equal("paper tray log", client.DownloadString(attachment.Url));
            }
        }

        [Fact]
        public void ParentSetThroughTheItemsLinkCollectionIsSavedAsTheReverseHierarchyEnd()
        {
            var store = OpenStore();
            var child = store.GetWorkItem(2);
            new TfsSoapItemsLinkCollection(child).AddParent(1);
            child.Save();

            var readBack = OpenStore().GetWorkItem(2);
            Assert.Equal(1, new TfsSoapItemsLinkCollection(readBack).GetParentId());
            Assert.Equal("Parent", readBack.Links.OfType<RelatedLink>().Single().LinkTypeEnd.Name);
        }

        [Fact]
        public void CustomFieldsAreTheStringFieldsOutsideTheSystemAndMicrosoftNamespaces()
        {
            var custom = new TfsSoapFieldSource(credentials).GetCustomFields(AlphaId, CancellationToken.None);

            Assert.Equal(new[] { "Custom.JiraKey" }, custom.Select(field => field.Key));
        }

        [Fact]
        public void OnlyTheTreeLinkTypeServesForSubtasksAndRelatedIsANetwork()
        {
            var linkTypes = new TfsSoapLinkTypesSynchronizationSource(OpenStore());

            Assert.Equal(new[] { "System.LinkTypes.Hierarchy" }, linkTypes.GetLinkTypesForSubtasks(CancellationToken.None).Select(type => type.ReferenceName));
            Assert.True(linkTypes.DoesLinkTypeHasNetworkTopology("System.LinkTypes.Related", CancellationToken.None));
        }

        [Fact]
        public void UnknownCollectionGivesTheProjectsOwnError()
        {
            var configurationServer = new TfsSoapConnectionFactory().Create(credentials);

            var error = Assert.Throws<Exception>(() => new TfsWorkItemStore(Guid.NewGuid().ToString(), configurationServer));
            Assert.StartsWith("Cannot get project collection", error.Message);
        }
    }
}
