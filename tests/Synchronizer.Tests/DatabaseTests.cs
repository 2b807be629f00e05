using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using Xunit;
using ZaldaLor.Synchronizer.Db;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;

namespace Synchronizer.Tests
{
    /// <summary>
    /// The local-file database as the program chooses it (App.config: forceDbType = SyncProfileContextConnection, a
    /// SQLite file under |DataDirectory|), in a temp folder made once per test run.
    /// </summary>
    public class DatabaseFixture : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "zl-db-" + Guid.NewGuid().ToString("N"));
        public readonly bool ExistedBeforeFirstUse;
        public readonly bool ExistsAfterFirstUse;

        public string File => Path.Combine(Folder, "config.sqlite");

        public DatabaseFixture()
        {
            Directory.CreateDirectory(Folder);
            AppDomain.CurrentDomain.SetData("DataDirectory", Folder);
            ExistedBeforeFirstUse = System.IO.File.Exists(File);
            using (var context = DbContextProvider.GetContext())
            {
                context.Profiles.Count();
            }
            ExistsAfterFirstUse = System.IO.File.Exists(File);
        }

        public void Dispose()
        {
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("database")]
    public class DatabaseCollection : ICollectionFixture<DatabaseFixture>
    {
    }

    [Collection("database")]
    public class DatabaseTests
    {
        private readonly DatabaseFixture _db;

        public DatabaseTests(DatabaseFixture db)
        {
            _db = db;
        }

        [Fact]
        public void FirstUseCreatesTheFileAndASecondStartReusesIt()
        {
            Assert.False(_db.ExistedBeforeFirstUse);
            Assert.True(_db.ExistsAfterFirstUse);
            new ApplicationSettingsRepository().Save(new[] { new KeyValuePair<string, string>("DB.TEST.START", "first") });

            // A second start: a new AppDomain with the same configuration and data folder.
            var domain = AppDomain.CreateDomain("second-start", null, new AppDomainSetup
            {
                ApplicationBase = Path.GetDirectoryName(typeof(DatabaseTests).Assembly.Location),
                ConfigurationFile = typeof(DatabaseTests).Assembly.Location + ".config",
            });
            try
            {
                domain.SetData("DataDirectory", _db.Folder);
                domain.DoCallBack(SecondStart);
                Assert.Equal("first", domain.GetData("setting"));
                Assert.Equal(1, domain.GetData("migrations"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void SecondStart()
        {
            AppDomain.CurrentDomain.SetData("setting", new ApplicationSettingsRepository().GetByKey("DB.TEST.START"));
            using (var context = DbContextProvider.GetContext())
            {
                AppDomain.CurrentDomain.SetData("migrations", context.Database.SqlQuery<int>("SELECT COUNT(*) FROM __MigrationHistory").Single());
            }
        }

        [Fact]
        public void ProfileIsSavedReadUpdatedAndDeletedWithItsDependents()
        {
            var guid = Guid.NewGuid();
            using (var context = DbContextProvider.GetContext())
            {
                var profile = new SyncProfile(guid) { Name = "Profile A", JiraUrl = "http://127.0.0.1:1/jira", TfsUrl = "http://127.0.0.1:1/tfs" };
                var mapping = new FieldMapping { JiraField = "summary", TfsField = "System.Title" };
                mapping.ValueMappings.Add(new ValueMapping { JiraValue = "High", TfsValue = "1" });
                profile.FieldMappings.Add(mapping);
                profile.SynchronizationFilters.Add(new SynchronizationFilter { FieldId = "status", FieldValue = "Open" });
                profile.SynchronizationErrors.Add(new SynchronizationError { JiraIssueKey = "AB-1", TfsWorkItemId = "7", TimestampUtc = DateTime.UtcNow });
                context.Profiles.Add(profile);
                context.SaveChanges();
            }
            new ApplicationSettingsRepository().Save(new[] { new KeyValuePair<string, string>("DB.TEST.KEY", "one") });

            // Read back and update, on the pooled connection the workers use.
            using (DbConnectionPool.CreateManualConnection())
            using (var context = DbContextProvider.GetContext())
            {
                var profile = context.Profiles.Include(p => p.FieldMappings.Select(m => m.ValueMappings)).Single(p => p.Guid == guid);
                Assert.Equal("Profile A", profile.Name);
                Assert.Equal("1", profile.FieldMappings.Single().ValueMappings.Single().TfsValue);
                Assert.Equal("Open", profile.SynchronizationFilters.Single().FieldValue);
                Assert.Equal(1, context.SynchronizationErrors.Count(e => e.SyncProfile.Guid == guid && e.JiraIssueKey == "AB-1"));
                profile.Name = "Profile B";
                profile.FieldMappings.Single().TfsField = "System.Description";
                context.SaveChanges();
            }
            new ApplicationSettingsRepository().Save(new[] { new KeyValuePair<string, string>("DB.TEST.KEY", "two") });
            Assert.Equal("two", new ApplicationSettingsRepository().GetByKey("DB.TEST.KEY"));

            using (var context = DbContextProvider.GetContext())
            {
                var profile = context.Profiles.Single(p => p.Guid == guid);
                Assert.Equal("Profile B", profile.Name);
                Assert.Equal("System.Description", profile.FieldMappings.Single().TfsField);
                context.Profiles.Remove(profile);
                context.SaveChanges();
            }

            using (var context = DbContextProvider.GetContext())
            {
                Assert.False(context.Profiles.Any(p => p.Guid == guid));
                Assert.Equal(0, context.FieldMappings.Count());
                Assert.Equal(0, context.ValueMappings.Count());
                Assert.Equal(0, context.SynchronizationFilters.Count());
                Assert.Equal(0, context.SynchronizationErrors.Count());
            }
        }

        [Fact]
        public void SynchronizationRecordIsFoundForItsProfileAndGoesWithIt()
        {
            var profile = new SyncProfile(Guid.NewGuid()) { Name = "Profile S" };
            var other = new SyncProfile(Guid.NewGuid()) { Name = "Profile T" };
            var at = new DateTime(2024, 5, 6, 7, 8, 9, 123, DateTimeKind.Utc).AddTicks(4567);
            using (var context = DbContextProvider.GetContext())
            {
                context.Profiles.Add(profile);
                context.Profiles.Add(other);
                context.Synchronizations.Add(new Synchronization("AB-2", "42", at, at, 3) { SyncProfile = profile });
                context.SaveChanges();
            }

            using (var context = DbContextProvider.GetContext())
            {
                var found = context.Synchronizations.LastSynchronization(profile, "ab-2", "42");
                Assert.Equal(3, found.TfsWorkItemRevision);
                Assert.Equal(at, found.SynchronizationDate.ToUniversalTime());
                Assert.Null(context.Synchronizations.LastSynchronization(other, "AB-2", "42"));
                context.Profiles.Remove(context.Profiles.Single(p => p.Guid == profile.Guid));
                context.SaveChanges();
                Assert.Null(context.Synchronizations.LastSynchronization(profile, "AB-2", "42"));
            }
        }
    }
}
