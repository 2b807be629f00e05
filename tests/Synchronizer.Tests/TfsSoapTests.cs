/*
 * Drives the on-premises (SOAP) TFS path against the fixture's server, using services resolved
 * from the shared TfsWiring: a connector taken from a synchronization context, the link-type and
 * field sources, the users provider, and TfsService's changeset calls. The work-item test writes a
 * bug and then finds it again only through the filtered query for changed items, so writing and
 * querying are checked together. The other tests read data the server already holds: link types,
 * custom fields, the collection's users and its changesets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Comments;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Domain.scan;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.UserProviders.Tfs;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira;

namespace Synchronizer.Tests
{
    /// <summary>
    /// An on-premises profile (HostedTfs = false) through the project's own SOAP connector and TfsService, as
    /// RootDependencyResolver wires them, against the TFS stand-in on a free loopback port.
    /// </summary>
    [Collection("database")]
    public class TfsSoapTests : IClassFixture<TfsStandInFixture>
    {
        private readonly TfsStandInFixture tfs;
        private readonly TfsWiring wiring = TfsWiring.Instance;

        public TfsSoapTests(TfsStandInFixture tfs)
        {
            this.tfs = tfs;
        }

        /// <summary>
        /// With HostedTfs false the fixture also sets a domain, and the connector factory picks the
        /// SOAP connector.
        /// </summary>
        private SyncProfile OnPremisesProfile() => tfs.Profile(hostedTfs: false);

        [Fact]
        public void WorkItemIsCreatedUpdatedQueriedAndReadWithRevisionsAndAttachments()
        {
            var cancel = CancellationToken.None;
            var profile = OnPremisesProfile();
            profile.LastSuccessfulScan = DateTime.UtcNow.AddMinutes(-1);
            // Only items changed in the last minute whose title contains "A3" are to be synced.
            // The bug gets that fragment only in its second save, so finding it proves that the
            // query sees the updated title.
            profile.SynchronizationFilters.Add(new SynchronizationFilter { Type = FilterType.Tfs, FieldId = "System.Title", Operator = FilterOperator.Contains, FieldValue = "A3" });
            // A synchronization context is created so that it can be passed to CreateCommentsAsync
            // and PostAttachment below. An empty Jira field metadata map is all it needs here.
            using (var context = wiring.Resolve<ISynchronizationContextFactory>().Create(profile, new Dictionary<string, JiraFieldMeta>()))
            {
                var connector = context.TfsConnector;
                var items = connector.GetItemsSource();
                var sink = connector.GetItemsSink();
                var project = connector.GetProjectsSource().GetProjectById(TfsStandInFixture.AlphaProjectId);

                var created = items.CreateItem("Bug", project, cancel).GetAwaiter().GetResult();
                created.Fields["System.Title"] = "Printer jams";
                sink.SaveAsync(created, cancel).GetAwaiter().GetResult();
                Assert.NotEqual(0, created.Id);

                var bug = items.GetItem(created.Id, cancel).GetAwaiter().GetResult();
                bug.Fields["System.Title"] = "Printer jams on A3";
                bug.Fields["System.State"] = "Active";
                // Links to work item 1, which this test does not create.
                bug.ItemsLinkCollection.AddParent(1);
                sink.SaveAsync(bug, cancel).GetAwaiter().GetResult();
                bug.CommentCollection.Add(new CommentToCreate(10001, "Seen on the second floor"));
                // Unlike the REST test, the comments are sent together with the context.
                sink.CreateCommentsAsync(bug, context, cancel).GetAwaiter().GetResult();
                var file = Path.Combine(Path.GetTempPath(), "tray-" + Guid.NewGuid().ToString("N") + ".log");
                File.WriteAllText(file, "paper tray log");
                // On this path PostAttachment alone stores the attachment, so the file can be
                // deleted right away. "paper tray log" is 14 ASCII characters, which is the size
                // checked below.
                connector.GetAttachmentSource().PostAttachment(file, bug, context, cancel);
                File.Delete(file);

                // Single expects exactly this bug from the query that combines the time window and
                // the title filter.
                var found = Assert.Single(items.GetWorkItemsToSync(cancel));
                Assert.Equal(created.Id, found.Id);
                Assert.Equal("Printer jams on A3", found.Fields["System.Title"]);
                // Same revision history as in the REST test: New from the create, then Active for
                // the update, the comment and the attachment.
                Assert.Equal(new[] { "New", "Active", "Active", "Active" }, found.RevisionCollection.Select(revision => revision.Status));
                Assert.Equal("Seen on the second floor", Assert.Single(found.CommentCollection).Text);
                Assert.Equal(1, found.ItemsLinkCollection.GetParentId().IfNone(0));
                var attachment = Assert.Single(found.AttachmentCollection);
                Assert.Equal((Path.GetFileName(file), 14L, false), (attachment.Name, attachment.SizeInBytes, attachment.ShouldBeCreated));
            }
        }

        [Fact]
        public void OnlyTheTreeLinkTypeServesForSubtasksAndCustomFieldsAreTheOwnStringFields()
        {
            var profile = OnPremisesProfile();
            using (var connector = wiring.Connect(profile))
            {
                var linkTypes = connector.GetLinkTypesSource();

                // Of the link types, only Hierarchy is offered for subtasks, while Related must
                // report a network topology.
                Assert.Equal(new[] { "System.LinkTypes.Hierarchy" }, linkTypes.GetLinkTypesForSubtasks(CancellationToken.None).Select(type => type.ReferenceName));
                Assert.True(linkTypes.DoesLinkTypeHasNetworkTopology("System.LinkTypes.Related", CancellationToken.None));
            }

            // The fields source is built from the profile's credentials by its own factory,
            // outside any connector. For project Alpha it must return only Custom.JiraKey.
            var fields = wiring.Resolve<ITfsFieldsSourceFactory>().CreateFieldsSource(profile.GetTfsCredentials());
            Assert.Equal(new[] { "Custom.JiraKey" }, fields.GetCustomFields(TfsStandInFixture.AlphaProjectId, CancellationToken.None).Select(field => field.Key));
        }

        [Fact]
        public void UserMappingListsTheUsersOfTheCollection()
        {
            // The users provider takes the SynchronizationProfile wrapper rather than the
            // SyncProfile entity.
            var profile = new SynchronizationProfile(OnPremisesProfile());

            var users = wiring.Resolve<TfsUsersProviderFactory>().CreateUsersProvider(profile).GetAllAvailableUsers(profile, CancellationToken.None);

            // Ordering by display name makes the check independent of the order in which the
            // server lists users.
            Assert.Equal(new[] { ("Ada Admin", "ada@example.com"), ("Bo Builder", "bo@example.com"), ("Cy Checker", "cy@example.com") },
                users.Select(user => (user.DisplayName, user.Email)).OrderBy(user => user.DisplayName));
        }

        [Fact]
        public void UnknownCollectionGivesTheProjectsOwnError()
        {
            var profile = OnPremisesProfile();
            // A random Guid names no collection the server knows, so connecting fails inside the
            // project's code with its own NullReferenceException message.
            profile.TfsCollection = Guid.NewGuid().ToString();

            var error = Assert.Throws<NullReferenceException>(() => wiring.Connect(profile));
            Assert.Equal("teamProjectCollection shouldn't be null", error.Message);
        }

        [Fact]
        public void TfsServiceListsTheChangesetsOfAProjectWithTheirChangedFiles()
        {
            var profile = OnPremisesProfile();
            // Folder points the changeset queries at the Alpha project's server path.
            var repository = new TfsRepository(profile, false, null, wiring.Resolve<TfsProjectCollectionSourceFactory>()) { Folder = "$/Alpha" };
            var tfsService = wiring.Resolve<ITfsService>();

            // The latest id the server reports bounds the range, which starts at changeset 1.
            var latest = tfsService.GetLatestChangesetId(repository, TfsStandInFixture.CollectionId);
            var changesets = tfsService.GetChangesetsWithinVersionsRange(repository, TfsStandInFixture.CollectionId, 1, latest).ToList();

            // After the calls above, the repository holds the collection's name rather than the id
            // it was asked with.
            Assert.Equal("DefaultCollection", repository.Collection);
            // Changeset 2 is picked by id, and its changed files must come in exactly the order
            // shown.
            var fix = changesets.Single(changeset => changeset.ChangesetId == 2);
            Assert.Equal("ALPHA-7 fix the start-up crash", fix.Comment);
            Assert.Equal(new[] { "$/Alpha/src/Program.cs", "$/Alpha/src/Settings.cs" }, fix.Changes.Select(change => change.Item.ServerItem));
        }
    }
}
