/*
 * Drives the cloud (REST) TFS connector end to end against the server that TfsStandInFixture
 * starts. Each test builds a HostedTfs profile from the fixture, gets a connector from the shared
 * TfsWiring, and works only through that connector's sources and sinks. Items are saved and then
 * read back, so the assertions see what the server stored rather than the objects held in memory.
 * The "database" collection keeps these tests from running in parallel with the other tests of
 * that collection. The class fixture gives every test here one server.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Comments;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;

namespace Synchronizer.Tests
{
    /// <summary>
    /// A cloud profile (HostedTfs) through the project's own REST connector, as RootDependencyResolver wires it, against
    /// the TFS stand-in on a free loopback port.
    /// </summary>
    [Collection("database")]
    public class TfsRestTests : IClassFixture<TfsStandInFixture>
    {
        /// <summary>
        /// Shared by every test of this class: xUnit creates the fixture once for the class and
        /// disposes it after the last test.
        /// </summary>
        private readonly TfsStandInFixture tfs;
        /// <summary>
        /// The same TfsWiring instance the SOAP tests use, so every test resolves its services from
        /// one RootDependencyResolver.
        /// </summary>
        private readonly TfsWiring wiring = TfsWiring.Instance;

        public TfsRestTests(TfsStandInFixture tfs)
        {
            this.tfs = tfs;
        }

        /// <summary>
        /// Each call builds a new profile with a fresh Guid, so a test can change filters or URLs
        /// without touching another test's profile.
        /// </summary>
        private SyncProfile CloudProfile() => tfs.Profile(hostedTfs: true);

        [Fact]
        public async Task WorkItemIsCreatedUpdatedReadWithRevisionsLinkedAndCommented()
        {
            var cancel = CancellationToken.None;
            using (var connector = wiring.Connect(CloudProfile()))
            {
                var items = connector.GetItemsSource();
                var sink = connector.GetItemsSink();
                var project = connector.GetProjectsSource().GetProjectById(TfsStandInFixture.AlphaProjectId);

                // The parent story is saved first so that it has a server id the task can link to
                // later.
                var parent = await items.CreateItem("User Story", project, cancel);
                parent.Fields["System.Title"] = "Release 2.0";
                parent.Fields["System.AreaPath"] = "Alpha";
                await sink.SaveAsync(parent, cancel);
                var created = await items.CreateItem("Task", project, cancel);
                created.Fields["System.Title"] = "Write the release notes";
                created.Fields["System.AreaPath"] = "Alpha\\Backend";
                await sink.SaveAsync(created, cancel);
                // A zero id would mean SaveAsync did not write the id from the server back into
                // the item.
                Assert.NotEqual(0, created.Id);

                // The task is read back from the server, so the changes below are saved as an
                // update of an existing item.
                var task = await items.GetItem(created.Id, cancel);
                task.Fields["System.Title"] = "Write the release notes for 2.0";
                task.Fields["System.State"] = "Active";
                // The link is recorded on the item here and is sent to the server by the SaveAsync
                // that follows.
                task.ItemsLinkCollection.AddParent(parent.Id);
                await sink.SaveAsync(task, cancel);
                task.CommentCollection.Add(new CommentToCreate(10001, "Synchronized from Jira"));
                // On the REST path the comments are sent without a synchronization context (null).
                var results = await sink.CreateCommentsAsync(task, null, cancel);
                // The Guid keeps file names from colliding in the shared temp folder. The text
                // "notes for the release" is 21 ASCII characters, which gives the 21-byte size
                // asserted below.
                var file = Path.Combine(Path.GetTempPath(), "release-notes-" + Guid.NewGuid().ToString("N") + ".txt");
                File.WriteAllText(file, "notes for the release");
                // On this path the file is posted and then sent by CreateAttachmentsAsync. The
                // temp file is deleted only after both calls.
                connector.GetAttachmentSource().PostAttachment(file, task, null, cancel);
                await sink.CreateAttachmentsAsync(task, cancel);
                File.Delete(file);

                var readBack = await items.GetItem(created.Id, cancel);
                Assert.Equal("Active", readBack.State);
                Assert.Equal("Write the release notes for 2.0", readBack.Fields["System.Title"]);
                // One New revision from the first save, then three in state Active for the later
                // writes: the update, the comment and the attachment.
                Assert.Equal(new[] { "New", "Active", "Active", "Active" }, readBack.RevisionCollection.Select(revision => revision.Status));
                // GetParentId returns an option; IfNone(0) turns a missing parent into 0, so the
                // comparison fails instead of throwing.
                Assert.Equal(parent.Id, readBack.ItemsLinkCollection.GetParentId().IfNone(0));
                var comment = Assert.Single(readBack.CommentCollection);
                Assert.Equal("Synchronized from Jira", comment.Text);
                Assert.Equal(3, Assert.Single(results).CreatedCommentIdentifier);
                var attachment = Assert.Single(readBack.AttachmentCollection);
                // One tuple checks the name, the size and that the read-back attachment is no
                // longer marked for creation.
                Assert.Equal((Path.GetFileName(file), 21L, false), (attachment.Name, attachment.SizeInBytes, attachment.ShouldBeCreated));

                // The link is also checked from the parent's end: the parent must list exactly one
                // Hierarchy link to the task that is not reversed.
                var parentBack = await items.GetItem(parent.Id, cancel);
                var childLink = Assert.Single(parentBack.ItemsLinkCollection);
                Assert.Equal((created.Id, "System.LinkTypes.Hierarchy", false), (childLink.DestinationItemId, childLink.LinkType, childLink.IsReversedDirection));
            }
        }

        /// <summary>
        /// Two Contains filters joined by AllFilters must both match. Of the three bugs created
        /// below, only the first has both the title fragment and the Backend area. The title value
        /// holds an apostrophe, so the WIQL built from it must quote it for the server to match.
        /// </summary>
        [Fact]
        public void WiqlBuiltFromTheProfileFiltersSelectsTheChangedItems()
        {
            var profile = CloudProfile();
            // A scan one minute back makes the items created below count as changed since the last
            // scan.
            profile.LastSuccessfulScan = DateTime.UtcNow.AddMinutes(-1);
            profile.SynchronizationFilters.Add(new SynchronizationFilter { Type = FilterType.Tfs, FieldId = "System.AreaPath", Operator = FilterOperator.Contains, FieldValue = "Alpha\\Backend" });
            profile.SynchronizationFilters.Add(new SynchronizationFilter { Type = FilterType.Tfs, FieldId = "System.Title", Operator = FilterOperator.Contains, FieldValue = "O'Neil" });
            profile.TfsFilterMatching = FilterMatching.AllFilters;
            using (var connector = wiring.Connect(profile))
            {
                var items = connector.GetItemsSource();
                var sink = connector.GetItemsSink();
                var project = connector.GetProjectsSource().GetProjectById(TfsStandInFixture.AlphaProjectId);
                // Local helper that blocks on the async calls, because this test method is
                // synchronous.
                int Create(string title, string area)
                {
                    var item = items.CreateItem("Bug", project, CancellationToken.None).GetAwaiter().GetResult();
                    item.Fields["System.Title"] = title;
                    item.Fields["System.AreaPath"] = area;
                    sink.SaveAsync(item, CancellationToken.None).GetAwaiter().GetResult();
                    return item.Id;
                }

                var match = Create("Printer of O'Neil jams", "Alpha\\Backend");
                // Fails only the area filter.
                Create("Printer of O'Neil jams", "Alpha\\Frontend");
                // Fails only the title filter.
                Create("Scanner jams", "Alpha\\Backend");

                // Sequence equality with a one-element array proves that exactly the matching bug
                // is returned.
                Assert.Equal(new[] { match }, items.GetWorkItemsToSync(CancellationToken.None).Select(item => item.Id));
            }
        }

        /// <summary>
        /// The server cannot evaluate a filter on a field it does not have. The connector is
        /// expected to run the query again without filters, so the new item still shows up.
        /// Contains is used because the query without filters may also return items that other
        /// tests saved on the shared server.
        /// </summary>
        [Fact]
        public void FiltersTheServerCannotEvaluateFallBackToTheQueryWithoutFilters()
        {
            var profile = CloudProfile();
            profile.LastSuccessfulScan = DateTime.UtcNow.AddMinutes(-1);
            profile.SynchronizationFilters.Add(new SynchronizationFilter { Type = FilterType.Tfs, FieldId = "Custom.Missing", Operator = FilterOperator.Equals, FieldValue = "x" });
            using (var connector = wiring.Connect(profile))
            {
                var item = connector.GetItemsSource().CreateItem("Task", connector.GetProjectsSource().GetProjectById(TfsStandInFixture.AlphaProjectId), CancellationToken.None).GetAwaiter().GetResult();
                item.Fields["System.Title"] = "Not filtered by the server";
                item.Fields["System.AreaPath"] = "Alpha";
                connector.GetItemsSink().SaveAsync(item, CancellationToken.None).GetAwaiter().GetResult();

                Assert.Contains(item.Id, connector.GetItemsSource().GetWorkItemsToSync(CancellationToken.None).Select(found => found.Id));
            }
        }

        /// <summary>
        /// Appending a collection segment the server does not know makes the connection fail.
        /// </summary>
        [Fact]
        public void WrongCollectionUrlGivesTheConnectionError()
        {
            var profile = CloudProfile();
            profile.TfsUrl = tfs.TfsUrl + "/WrongCollection";

            // ThrowsAny accepts any exception type from Connect; only its message is checked, and
            // it must name the bad collection.
            Assert.Contains("WrongCollection", Assert.ThrowsAny<Exception>(() => wiring.Connect(profile)).Message);
            // TestTfsConnection reports the same failure wrapped in TfsConnectionException with a
            // fixed prefix.
            var error = Assert.Throws<TfsConnectionException>(() => wiring.Resolve<ITfsService>().TestTfsConnection(true, profile.TfsUrl, profile.TfsUser, null, profile.TfsPassword));
            Assert.StartsWith("Error while connecting to TFS server: ", error.Message);
            Assert.Contains("WrongCollection", error.Message);
        }
    }
}
