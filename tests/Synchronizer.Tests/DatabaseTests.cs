using System;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Http.Dependencies;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;
using ZaldaLor.Synchronizer.Db;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services;

[assembly: TestFramework("Synchronizer.Tests.TestHost", "Synchronizer.Tests")]

namespace Synchronizer.Tests
{
    /// <summary>
    /// The local-file database as the program chooses it (App.config: forceDbType = SyncProfileContextConnection, a
    /// SQLite file under |DataDirectory|), in the App_Data folder of a temp application root made once per test run.
    /// </summary>
    public class DatabaseFixture : IDisposable
    {
        public readonly string Root = TestHost.Root;
        public string Folder => Path.Combine(Root, "App_Data");
        public readonly bool ExistedBeforeFirstUse;
        public readonly bool ExistsAfterFirstUse;

        public string File => Path.Combine(Folder, "config.sqlite");

        public DatabaseFixture()
        {
            ExistedBeforeFirstUse = System.IO.File.Exists(File);
            Start(Root);
            ExistsAfterFirstUse = System.IO.File.Exists(File);
        }

        /// <summary>
        /// A start of the program as the web host makes it: the application root (HttpRuntime.AppDomainAppPath), marked
        /// as a hosted application so that Mono's System.Web, once touched, reads the configuration from the root's
        /// Web.config (a copy of the test host's), with its App_Data as |DataDirectory|; then the first use of the database.
        /// </summary>
        public static void Start(string root)
        {
            Host(root);
            using (var context = DbContextProvider.GetContext())
            {
                context.Profiles.Count();
            }
        }

        public static void Host(string root)
        {
            AppDomain.CurrentDomain.SetData(".appPath", root + Path.DirectorySeparatorChar);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".:!MonoAspNetHostedApp!:.", "yes");
            AppDomain.CurrentDomain.SetData("DataDirectory", Path.Combine(root, "App_Data"));
        }

        /// <summary>
        /// The program's own wiring (IoC/RootDependencyResolver, internal), made and set as MVC's resolver as Global.asax
        /// does (the REST client takes its HTTP client factory from there).
        /// </summary>
        private readonly Lazy<IDependencyScope> wiring = new Lazy<IDependencyScope>(Wire);

        public static IDependencyScope Wire()
        {
            var resolver = Activator.CreateInstance(typeof(SyncProfileService).Assembly.GetType("ZaldaLor.Synchronizer.IoC.RootDependencyResolver", true), true);
            var mvcResolver = Type.GetType("System.Web.Mvc.DependencyResolver, System.Web.Mvc", true);
            mvcResolver.GetMethod("SetResolver", new[] { Type.GetType("System.Web.Mvc.IDependencyResolver, System.Web.Mvc", true) }).Invoke(null, new[] { resolver });
            return (IDependencyScope)resolver;
        }

        public T Get<T>() => (T)wiring.Value.GetService(typeof(T));

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Makes the test host's application root before any test runs (System.Web may be touched by any test, and from
    /// then on reads its configuration from there).
    /// </summary>
    public sealed class TestHost : XunitTestFramework
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "zl-db-" + Guid.NewGuid().ToString("N"));

        public TestHost(IMessageSink messageSink) : base(messageSink)
        {
            Directory.CreateDirectory(Path.Combine(Root, "App_Data"));
            System.IO.File.Copy(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, Path.Combine(Root, "Web.config"), true);
            DatabaseFixture.Host(Root);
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
            // The key that ciphers the stored passwords is made on first use and must survive a restart.
            var cryptoKey = _db.Get<IApplicationSettingsService>().SynchronizerCryptoKey;

            // A second start: a new AppDomain with the same configuration and data folder.
            var domain = AppDomain.CreateDomain("second-start", null, new AppDomainSetup
            {
                ApplicationBase = Path.GetDirectoryName(typeof(DatabaseTests).Assembly.Location),
                ConfigurationFile = typeof(DatabaseTests).Assembly.Location + ".config",
            });
            // The domain is not unloaded: Mono's AppDomain.Unload can crash the test host while the program's threads run there.
            domain.SetData("root", _db.Root);
            domain.DoCallBack(SecondStart);
            Assert.Equal(cryptoKey, domain.GetData("setting"));
            Assert.Equal(1, domain.GetData("migrations"));
        }

        private static void SecondStart()
        {
            DatabaseFixture.Start((string)AppDomain.CurrentDomain.GetData("root"));
            var settings = (IApplicationSettingsService)DatabaseFixture.Wire().GetService(typeof(IApplicationSettingsService));
            AppDomain.CurrentDomain.SetData("setting", settings.SynchronizerCryptoKey);
            using (var context = DbContextProvider.GetContext())
            {
                AppDomain.CurrentDomain.SetData("migrations", context.Database.SqlQuery<int>("SELECT COUNT(*) FROM __MigrationHistory").Single());
            }
        }

        [Fact]
        public void ProfileIsSavedReadUpdatedAndDeletedWithItsDependentsThroughTheProfileService()
        {
            var profiles = _db.Get<ISyncProfileService>();
            var settings = _db.Get<IApplicationSettingsService>();
            var guid = Guid.NewGuid();
            var created = new SyncProfile(guid) { Name = "Profile A", JiraUrl = "http://127.0.0.1:1/jira", TfsUrl = "http://127.0.0.1:1/tfs", JiraPassword = "jira secret" };
            created.FieldMappings.Add(new FieldMapping { JiraField = "priority", TfsField = "Microsoft.VSTS.Common.Priority", MappingMode = 2 });
            created.SynchronizationErrors.Add(new SynchronizationError { JiraIssueKey = "AB-1", TfsWorkItemId = "7", TimestampUtc = DateTime.UtcNow });
            created.SynchronizationErrors.Add(new SynchronizationError { JiraIssueKey = "AB-2", TfsWorkItemId = "8", TimestampUtc = DateTime.UtcNow });
            profiles.Add(created);
            settings.SetSetting("DB.TEST.KEY", "one");

            // Updates, each through its own context as the admin pages make them.
            var mapping = profiles.Get(guid).FieldMappings.Single();
            profiles.AddValueMappingToMapping(created, mapping, "High", "1", false);
            profiles.AddValueMappingToMapping(created, mapping, "Highest", "1", true);
            profiles.SetMappingDirection(created, mapping, 1);
            profiles.AddSynchronizationFilter(guid, new SynchronizationFilter { FieldId = "status", FieldValue = "Open" });
            profiles.SetSynchronizationQueryFilter(guid, new SynchronizationQueryFilter { JiraFilteringEnabled = true, JqlFilterText = "project = AB" });
            profiles.RemoveSynchronizationError(created, "AB-1", null);
            var edited = profiles.Get(guid);
            edited.Name = "Profile B";
            profiles.Save(edited);
            profiles.SetEnabled(edited, false);
            settings.SetSetting("DB.TEST.KEY", "two");

            var stored = profiles.Get(guid);
            Assert.Equal("Profile B", stored.Name);
            Assert.Equal("jira secret", stored.JiraPassword);
            Assert.NotNull(stored.UserMappingsConfigurationId);
            var storedMapping = stored.FieldMappings.Single();
            Assert.Equal(1, storedMapping.MappingDirection);
            Assert.Equal(new[] { "High:1:True", "Highest:1:False" }, storedMapping.ValueMappings.OrderBy(v => v.Id).Select(v => $"{v.JiraValue}:{v.TfsValue}:{v.IsDefault}"));
            Assert.Equal("Open", stored.SynchronizationFilters.Single().FieldValue);
            Assert.Equal("project = AB", stored.SynchronizationQueryFilter.JqlFilterText);
            Assert.Equal("AB-2", stored.SynchronizationErrors.Single().JiraIssueKey);
            Assert.Equal("two", settings.GetSetting("DB.TEST.KEY"));
            Assert.Contains(guid, profiles.GetAllIds(CancellationToken.None));

            var valueMappingIds = storedMapping.ValueMappings.Select(v => v.Id).ToList();
            var filterId = stored.SynchronizationFilters.Single().Id;
            profiles.Delete(stored);

            Assert.Null(profiles.Get(guid));
            using (var context = DbContextProvider.GetContext())
            {
                Assert.False(context.FieldMappings.Any(m => m.Id == storedMapping.Id));
                Assert.False(context.ValueMappings.Any(v => valueMappingIds.Contains(v.Id)));
                Assert.False(context.SynchronizationFilters.Any(f => f.Id == filterId));
                Assert.False(context.SynchronizationQueryFilters.Any(f => f.Id == guid));
                Assert.False(context.SynchronizationErrors.Any(e => e.SyncProfile.Guid == guid));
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

            // The worker's connection for the whole cycle stays open when a nested user of the pool releases its own.
            using var cycleConnection = DbConnectionPool.CreateManualConnection();
            DbConnectionPool.CreateManualConnection().Dispose();
            Assert.True(ZaldaLor.Synchronizer.Domain.NaiveSqlCeConnectionPool.HasOpenConnection());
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
