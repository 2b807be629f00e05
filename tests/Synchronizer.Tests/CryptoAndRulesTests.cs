using System;
using Xunit;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Services;

namespace Synchronizer.Tests
{
    // Sets CryptoService.SynchronizerKeySource, which the program's wiring sets too: not in parallel with the tests on
    // the wiring and the database (profiles' passwords are ciphered under that key).
    [Collection("database")]
    public class CryptoAndRulesTests
    {
        /// <summary>
        /// Used only to make keys, never to cipher directly here.
        /// </summary>
        private readonly CryptoService crypto = new CryptoService();

        private string NewSynchronizerKey()
        {
            // As ApplicationSettingsService creates SYNCHRONIZER.CRYPTOKEY when it is missing.
            return crypto.GenerateKey(Guid.NewGuid().ToString(), 16);
        }

        [Fact]
        public void Profile_password_is_kept_ciphered_and_reads_back_only_under_the_synchronizer_key_it_was_stored_with()
        {
            // The previous key source is saved first and put back in finally, so other tests in
            // the collection see the key they expect even when an assertion fails.
            var original = CryptoService.SynchronizerKeySource;
            var key = NewSynchronizerKey();
            CryptoService.SynchronizerKeySource = () => key;
            try
            {
                // Setting JiraPassword ciphers it at once under the current key. The ciphered form
                // must not contain the plain text, yet it reads back unchanged under the same key.
                var profile = new ZaldaLor.Synchronizer.Domain.Entity.SyncProfile(Guid.NewGuid()) { JiraPassword = "p@ss wörd", TfsPassword = "tfs secret" };
                Assert.DoesNotContain("p@ss", profile.CipheredJiraPassword);
                Assert.Equal("p@ss wörd", profile.JiraPassword);

                // With a fresh key in place, the Jira password getter throws
                // PasswordDecodeException. The suppressing TFS getter yields an empty string
                // instead.
                var otherKey = NewSynchronizerKey();
                CryptoService.SynchronizerKeySource = () => otherKey;
                Assert.Throws<PasswordDecodeException>(() => profile.JiraPassword);
                Assert.Equal("", profile.TfsPasswordSuppressException);
            }
            finally
            {
                CryptoService.SynchronizerKeySource = original;
            }
        }
    }
}

namespace Synchronizer.Tests
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using Newtonsoft.Json.Linq;
    using ZaldaLor.Synchronizer.Domain.Entity;
    using ZaldaLor.Synchronizer.Mapping;
    using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;
    using ZaldaLor.Synchronizer.Tfs4jira2.Queries;
    using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

    /// <summary>The rules the synchronization branches on: mapping directions and modes, subtask parents.</summary>
    [Collection("database")]
    public class SynchronizationRulesTests : IClassFixture<TfsStandInFixture>
    {
        private readonly DatabaseFixture db;
        private readonly TfsStandInFixture tfs;

        public SynchronizationRulesTests(DatabaseFixture db, TfsStandInFixture tfs)
        {
            this.db = db;
            this.tfs = tfs;
        }

        /// <summary>
        /// Builds a mapping with only the field pair and the direction set; the mode and the value
        /// mappings stay at their defaults.
        /// </summary>
        private static FieldMapping Mapping(string jira, string tfs, int direction) => new FieldMapping { JiraField = jira, TfsField = tfs, MappingDirection = direction };

        [Fact]
        public void Mapped_fields_go_to_jira_and_tfs_by_direction_on_create_and_update()
        {
            // Each direction appears once, and reporter and the subtask-type pair add a second and
            // a third BOTH mapping, so the expectations below show how each direction is treated.
            var mappings = new List<FieldMapping>
            {
                Mapping("summary", "System.Title", FieldMapping.MAPPING_DIRECTION_BOTH),
                Mapping("description", "System.Description", FieldMapping.MAPPING_DIRECTION_TO_JIRA),
                Mapping("priority", "Microsoft.VSTS.Common.Priority", FieldMapping.MAPPING_DIRECTION_TO_TFS),
                Mapping("labels", "System.Tags", FieldMapping.MAPPING_DIRECTION_DO_NOT_SYNCHRONIZE),
                Mapping("environment", "Microsoft.VSTS.TCM.SystemInfo", FieldMapping.MAPPING_DIRECTION_ONCE_BOTH),
                Mapping("reporter", "System.CreatedBy", FieldMapping.MAPPING_DIRECTION_BOTH),
                Mapping(SyncProfileService.JiraIssueTypeSubtaskField, SyncProfileService.TfsWorkItemTypeSubtaskField, FieldMapping.MAPPING_DIRECTION_BOTH),
            };

            // With true, the Jira side gets BOTH, TO_JIRA and ONCE_BOTH mappings. TO_TFS and
            // DO_NOT_SYNCHRONIZE are left out.
            Assert.Equal(new[] { "summary", "description", "environment", "reporter", SyncProfileService.JiraIssueTypeSubtaskField }, FieldMapper.GetJiraFieldsMapped(mappings, true));
            // With false, ONCE_BOTH drops out, and so do the reporter and subtask-type pairs even
            // though they are BOTH; only summary and description remain.
            Assert.Equal(new[] { "summary", "description" }, FieldMapper.GetJiraFieldsMapped(mappings, false));
            // The TFS side mirrors this: with true, BOTH, TO_TFS and ONCE_BOTH are kept, and
            // description (TO_JIRA) and tags are left out.
            Assert.Equal(new[] { "System.Title", "Microsoft.VSTS.Common.Priority", "Microsoft.VSTS.TCM.SystemInfo", "System.CreatedBy", SyncProfileService.TfsWorkItemTypeSubtaskField }, FieldMapper.GetTfsFieldsMapped(mappings, true));
            // With false, only the ONCE_BOTH field is removed; System.CreatedBy and the subtask
            // type stay, unlike their Jira counterparts.
            Assert.Equal(new[] { "System.Title", "Microsoft.VSTS.Common.Priority", "System.CreatedBy", SyncProfileService.TfsWorkItemTypeSubtaskField }, FieldMapper.GetTfsFieldsMapped(mappings, false));
        }

        [Fact]
        public void Work_item_query_keeps_to_the_mapped_types_only_when_unmapped_types_are_skipped()
        {
            // A type mapping as the profile pages and the API store it: values mapped one by one (mode 2).
            var profile = new SyncProfile(Guid.NewGuid()) { SubtaskSyncDirection = 0 };
            // The type mapping is in value-map mode, and its TFS default is the "-skip-" marker,
            // so types without a mapping are skipped.
            var types = new FieldMapping { JiraField = "issuetype", TfsField = "System.WorkItemType", MappingMode = FieldMapping.MAPPING_MODE_VALUEMAP, TfsDefaultValue = "-skip-" };
            types.ValueMappings.Add(new ValueMapping { JiraValue = "Bug", TfsValue = "Bug" });
            types.ValueMappings.Add(new ValueMapping { JiraValue = "Story", TfsValue = "User Story" });
            profile.FieldMappings.Add(types);

            // The user filter is wrapped in parentheses, then narrowed to the TFS values of the
            // type mappings ('Bug', 'User Story'), then to the project.
            Assert.Equal("SELECT [System.Id], [System.Title] FROM WorkItems WHERE ([System.State] = 'New') AND [System.WorkItemType] IN ('Bug', 'User Story') AND [System.TeamProject] = 'Alpha'",
                WiqlFilterTranslation.GetFullQuery(profile, "[System.State] = 'New'", "Alpha"));

            // Unmapped types are synchronized with a default type: every type is queried.
            types.TfsDefaultValue = "Bug";
            // Once the default is a real type, unmapped types are synchronized too. The type
            // clause disappears, and only the filter and the project remain.
            Assert.Equal("SELECT [System.Id], [System.Title] FROM WorkItems WHERE ([System.State] = 'New') AND [System.TeamProject] = 'Alpha'",
                WiqlFilterTranslation.GetFullQuery(profile, "[System.State] = 'New'", "Alpha"));
        }

        [Fact]
        public void Work_item_value_goes_to_jira_by_the_mapping_mode()
        {
            var mapper = db.Get<FieldMapperToJira>();
            var profile = new SyncProfile(Guid.NewGuid()) { JiraUrl = "http://127.0.0.1:1", TfsUrl = tfs.TfsUrl, TfsCollection = "5f0c8a43-2d8e-4b57-9d1c-3a4e6f7b8c90", TfsProject = TfsStandInFixture.AlphaProjectId };
            var priority = new FieldMapping { JiraField = "priority", TfsField = "Microsoft.VSTS.Common.Priority", JiraType = "priority", TfsType = "Integer", MappingMode = FieldMapping.MAPPING_MODE_VALUEMAP };
            priority.ValueMappings.Add(new ValueMapping { JiraValue = "High", TfsValue = "1" });
            priority.ValueMappings.Add(new ValueMapping { JiraValue = "Low", TfsValue = "4" });
            var summary = new FieldMapping { JiraField = "summary", TfsField = "System.Title", JiraType = "string", TfsType = "String", MappingMode = FieldMapping.MAPPING_MODE_CONVERT_TYPES };
            profile.FieldMappings.Add(priority);
            profile.FieldMappings.Add(summary);
            var meta = new Dictionary<string, JiraFieldMeta>
            {
                ["priority"] = new JiraFieldMeta { Name = "Priority", Type = "priority", AllowedValues = new List<ValueWithLabel> { "High", "Low" } },
                ["summary"] = new JiraFieldMeta { Name = "Summary", Type = "string" },
            };
            var context = db.Get<ISynchronizationContextFactory>().Create(profile, meta);
            // Serializes the resulting token compactly, so a string shows as a quoted JSON string.
            // A null result comes back as null, not as text.
            string ToJira(string field, object value, FieldMapperToJiraDefaultBehavior behavior = FieldMapperToJiraDefaultBehavior.Unspecified) =>
                mapper.GetJiraFieldValue(context, profile.FieldMappings, meta, field, value, JiraValue.NULL_VALUE, behavior)?.ToString(Newtonsoft.Json.Formatting.None);

            // Map values (2): by the value mappings, then the default; no default is an error unless asked for none.
            Assert.Equal("\"High\"", ToJira("priority", 1));
            Assert.Equal("\"Low\"", ToJira("priority", 4));
            // A 9 has no value mapping and the mapping has no default, which is an error.
            // NoDefault turns that case into null.
            Assert.Throws<MappingException>(() => ToJira("priority", 9));
            Assert.Null(ToJira("priority", 9, FieldMapperToJiraDefaultBehavior.NoDefault));
            priority.TfsDefaultValue = "Low";
            // With "Low" as the default, the unmapped 9 becomes "Low". With the "-empty-" marker
            // and NoEmpty, it becomes null.
            Assert.Equal("\"Low\"", ToJira("priority", 9));
            priority.TfsDefaultValue = "-empty-";
            Assert.Null(ToJira("priority", 9, FieldMapperToJiraDefaultBehavior.NoEmpty));

            // Copy values (1, a new mapping's mode) and the other caster modes go through the casters; others are refused.
            Assert.Equal("\"A title\"", ToJira("summary", "A title"));
            summary.MappingMode = FieldMapping.MAPPING_MODE_WITHOUT_CONVERSION;
            Assert.Equal("\"A title\"", ToJira("summary", "A title"));
            summary.MappingMode = 6;
            Assert.Throws<MappingException>(() => ToJira("summary", "A title"));

            // A user field mapped value by value (the assignee's "Map values") goes through the user caster.
            var assignee = new FieldMapping { JiraField = "assignee", TfsField = "System.AssignedTo", JiraType = "user", TfsType = "String", MappingMode = FieldMapping.MAPPING_MODE_VALUEMAP };
            assignee.ValueMappings.Add(new ValueMapping { JiraValue = "jdoe", TfsValue = "Bo Builder" });
            profile.FieldMappings.Add(assignee);
            meta["assignee"] = new JiraFieldMeta { Name = "Assignee", Type = "user", HasCompoundValue = true, CompoundValueAttributeName = "name" };
            // For a user field with a compound value, the value mapping finds the Jira name, and
            // the name is wrapped as an object under the "name" attribute from the field meta.
            Assert.Equal("{\"name\":\"jdoe\"}", ToJira("assignee", "Bo Builder"));
        }

        [Fact]
        public void Subtask_parent_is_read_from_jira_only_for_a_subtask_with_a_parent()
        {
            // A free port and a seeded local Jira server are used, and the using block stops the
            // server at the end of the test.
            var port = WebHostFixture.FreePort();
            using (var jira = new JiraServer.Server(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "jira-seed.json")))
            {
                jira.Start();
                // Made as RootDependencyResolver makes it (the wiring also sets the key that ciphers the profile's password).
                var subtasks = new SubtaskSynchronizationService(db.Get<IJiraService>());
                var profile = new SyncProfile(Guid.NewGuid()) { JiraUrl = jira.BaseUrl, JiraUser = "admin", JiraPassword = "admin" };
                // Builds the minimal issue JSON: fields.issuetype.subtask, and fields.parent.key,
                // or a null parent when no key is given.
                JToken Issue(bool subtask, string parentKey) => JObject.FromObject(new { fields = new { issuetype = new { subtask }, parent = parentKey == null ? null : new { key = parentKey } } });

                // Only a subtask that has a parent yields the parent, read here by its key. A
                // non-subtask with a parent yields null, and so does a subtask without one.
                Assert.Equal("SW-2", subtasks.GetParentIfMappedAsSubtask(Issue(true, "SW-2"), profile)["key"].Value<string>());
                Assert.Null(subtasks.GetParentIfMappedAsSubtask(Issue(false, "SW-2"), profile));
                Assert.Null(subtasks.GetParentIfMappedAsSubtask(Issue(true, null), profile));
            }
        }
    }
}
