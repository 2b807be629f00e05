using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Synchronizer.WebApi.Contracts;
using Synchronizer.WebApi.Contracts.Enums;
using Xunit;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Services;
using ApiDirection = Synchronizer.WebApi.Contracts.Enums.SynchronizationDirection;

namespace Synchronizer.Tests
{
    /// <summary>
    /// The profile configuration API (ProfilesService and ProfileConfigurationMapper as RootDependencyResolver wires them),
    /// over the database of the test run and the Jira and TFS stand-ins on free loopback ports.
    /// </summary>
    [Collection("database")]
    public sealed class ProfileConfigurationTests : IDisposable
    {
        /// <summary>
        /// Resolves the program's services against the database of the test run.
        /// </summary>
        private readonly DatabaseFixture db;
        private readonly JiraServer.Server jira;
        private readonly TfsServer.TfsStandIn tfs;

        public ProfileConfigurationTests(DatabaseFixture db)
        {
            this.db = db;
            jira = new JiraServer.Server(WebHostFixture.FreePort(), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "jira-seed.json"));
            jira.Start();
            tfs = new TfsServer.TfsStandIn(WebHostFixture.FreePort());
            tfs.Start();
        }

        public void Dispose()
        {
            jira.Dispose();
            tfs.Dispose();
        }

        /// <summary>
        /// Builds a mapping section from a mode and the given pairs; with no pairs the list is
        /// empty. Both default behaviours start as default(TAction), the enum's zero value. Tests
        /// then change the defaults where they need to.
        /// </summary>
        private static MappingConfiguration<TAction, TValue> Values<TAction, TValue>(int mode, params TValue[] pairs) where TAction : struct
        {
            return new MappingConfiguration<TAction, TValue>
            {
                MappingMode = mode,
                Mapping = new List<TValue>(pairs),
                JiraDefaultActionOrValue = new DefaultBehaviour<TAction> { Action = default(TAction) },
                TfsDefaultActionOrValue = new DefaultBehaviour<TAction> { Action = default(TAction) },
            };
        }

        [Fact]
        public void Profile_read_through_the_api_mapper_and_written_back_stays_the_same()
        {
            // All three services come from the same fixture, so they work on the same stored
            // profiles.
            var profilesApi = db.Get<ProfilesService>();
            var mapper = db.Get<ProfileConfigurationMapper>();
            var profiles = db.Get<ISyncProfileService>();
            var request = new ProfileConfigurationRequest
            {
                Name = "Round trip",
                State = ProfileState.DISABLED,
                SyncInterval = 5,
                SyncDirection = ApiDirection.MapBothWaysBasedOnLastModified,
                JiraConfiguration = new JiraConfiguration { Url = jira.BaseUrl, User = "admin", Password = "admin", Project = "SW" },
                TfsConfiguration = new TfsConfiguration { Url = tfs.BaseUrl.TrimEnd('/'), User = "ada", Password = "pat", CollectionId = "5f0c8a43-2d8e-4b57-9d1c-3a4e6f7b8c90", Project = TfsStandInFixture.AlphaProjectId },
                ActiveDirectoryConfiguration = new ActiveDirectoryConfiguration(),
                CustomTfsFieldNameForJiraIssueKey = "Custom.JiraKey",
                CommentsSynchronizationDirection = SynchronizationDirectionWithDoNotSync.MapToTfs,
                AttachmentsSynchronizationDirection = SynchronizationDirectionWithDoNotSync.DoNotMap,
                HyperLinksSynchronizationDirection = SynchronizationDirectionWithDoNotSync.MapToJira,
                SubtaskSynchronizationDirection = SynchronizationDirectionWithDoNotSync.MapBothWaysBasedOnLastModified,
                ItemTypes = new ItemTypesMapping
                {
                    Direction = ApiDirection.MapBothWaysBasedOnLastModified,
                    MappingConfiguration = Values<ItemTypeAction, ValueMappingDto>(2, new ValueMappingDto { JiraValue = "Bug", TfsValue = "Bug" }, new ValueMappingDto { JiraValue = "Story", TfsValue = "User Story" }),
                },
                Fields = new[]
                {
                    new FieldsMapping { JiraFieldId = "summary", TfsFieldId = "System.Title", Direction = SynchronizationDirectionWithDoNotSync.MapBothWaysBasedOnLastModified, MappingConfiguration = Values<ValuesAction, ValueMappingDto>(1) },
                    new FieldsMapping { JiraFieldId = "priority", TfsFieldId = "Microsoft.VSTS.Common.Priority", Direction = SynchronizationDirectionWithDoNotSync.MapToTfs, MappingConfiguration = Values<ValuesAction, ValueMappingDto>(2, new ValueMappingDto { JiraValue = "High", TfsValue = "1" }, new ValueMappingDto { JiraValue = "Low", TfsValue = "4" }) },
                },
                Statuses = new StatusMapping
                {
                    Direction = ApiDirection.MapBothWaysBasedOnLastModified,
                    MappingConfiguration = Values<StatusAction, StatusValueMappingDto>(2, new StatusValueMappingDto { JiraValue = "Open", TfsValue = "New" }, new StatusValueMappingDto { JiraValue = "In Progress", TfsValue = "Active" }),
                },
                Subtasks = new SubtaskMapping
                {
                    Direction = SynchronizationDirectionWithDoNotSync.MapBothWaysBasedOnLastModified,
                    TfsLinkTypeForSubtasks = "System.LinkTypes.Hierarchy",
                    MappingConfiguration = Values<SubtasksAction, ValueMappingDto>(2, new ValueMappingDto { JiraValue = "Sub-task", TfsValue = "Task" }),
                },
                Links = new[] { new LinksMapping { JiraLinkTypeId = 10000, TfsLinkTypeId = "System.LinkTypes.Dependency", IsLinkDirectionInverted = true } },
                Hierarchy = new Hierarchy { Enabled = true, JiraDefaultLinkType = 10001 },
                QueryFilter = new QueryFilter { JiraFilteringEnabled = true, JqlFilterText = "project = SW" },
            };
            request.ItemTypes.MappingConfiguration.MapOnlyOnCreation = true; // an item's type is only ever set on creation
            // The Jira side gets a default action and the TFS side a default value, so both kinds
            // of default are stored and read back. Replacing the TFS default object leaves its
            // Action at the zero value.
            request.ItemTypes.MappingConfiguration.JiraDefaultActionOrValue.Action = ItemTypeAction.Skip;
            request.ItemTypes.MappingConfiguration.TfsDefaultActionOrValue = new DefaultBehaviour<ItemTypeAction> { Value = "Bug" };
            // Stores the profile; the returned Guid is what every later read uses.
            var created = profilesApi.CreateProfile(request, CancellationToken.None);

            var read = mapper.Map(profiles.Get(created.Guid), false);
            // The read configuration is turned back into a request with the three passwords passed
            // in again, then written over the stored profile.
            profilesApi.UpdateProfile(profiles.Get(created.Guid), ProfileConfigurationRequest.FromResponse(read, "admin", "admin", "pat"), CancellationToken.None);
            var readAgain = mapper.Map(profiles.Get(created.Guid), false);

            // Comparing the JSON gives a deep comparison without any Equals overrides on the
            // contract types.
            Assert.Equal(JsonConvert.SerializeObject(read), JsonConvert.SerializeObject(readAgain));
            // What the API stores is what it was given.
            foreach (var section in new Func<ProfileConfiguration, object>[] { c => c.ItemTypes, c => c.Fields, c => c.Statuses, c => c.Subtasks, c => c.Links, c => c.Hierarchy, c => c.QueryFilter, c => c.SyncDirection, c => c.CommentsSynchronizationDirection, c => c.AttachmentsSynchronizationDirection, c => c.HyperLinksSynchronizationDirection, c => c.SubtaskSynchronizationDirection })
            {
                // URLs and credentials are not in the section list, so only the mapping and
                // direction settings are held to the request.
                Assert.Equal(JsonConvert.SerializeObject(section(request)), JsonConvert.SerializeObject(section(read)));
            }
            // Removes the profile so the shared database does not keep it for later tests.
            profiles.Delete(profiles.Get(created.Guid));
        }
    }
}
