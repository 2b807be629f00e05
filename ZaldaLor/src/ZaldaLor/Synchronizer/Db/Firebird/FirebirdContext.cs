/*
 * Entity Framework context for an embedded Firebird database. Its static constructor runs once,
 * before the first instance is created. It registers an initializer that migrates the database to
 * the latest version, then rewrites the named connection string in the loaded configuration so
 * that a relative config.fdb and fbembed.dll resolve under the web app's root. The instance
 * constructor connects by that name, so the rewrite has to come first. Any failure is logged and
 * rethrown, which leaves the type unusable for the rest of the AppDomain.
 */
using System;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration;
using System.Data.Entity.ModelConfiguration.Configuration;
using System.Reflection;
using log4net;
using ZaldaLor.Synchronizer.Domain;
using synchronizer.Db.Firebird.Migrations;
using System.Web.Configuration;
using System.Web.Hosting;

namespace ZaldaLor.Synchronizer.Db.Firebird
{
    [DbConfigurationType(typeof (FirebirdAzureConfiguration))]
    public class FirebirdContext : SynchronizerDbContext
    {
        #region Static Fields
        private static readonly ILog Log = LogManager.GetLogger(typeof(FirebirdContext));
        public const string ConnectionName = "SyncProfileContextEmbeddedFirebirdConnection";
        private const string DefaultDbName = "config.fdb";
        private const string EmbeddedServerType = "ServerType=1";
        #endregion

        #region Constructors and Destructors
        static FirebirdContext()
        {
            try
            {
                Log.Info("Initializing Firebird database");
                Database.SetInitializer(
                    new MigrateDatabaseToLatestVersion<FirebirdContext, global::synchronizer.Db.Firebird.Migrations.Configuration>());

                ModifyConnectionStringForRelativePathsInEmbeddedDB();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }

        private static void ModifyConnectionStringForRelativePathsInEmbeddedDB()
        {
            var connectionStringSettings = WebConfigurationManager.ConnectionStrings[ConnectionName];
            var connectionString = connectionStringSettings.ConnectionString;
            if (IsDefaultDbAndRealativePath(connectionString))
            {
                var mapPath = HostingEnvironment.MapPath("~/");
                Log.Debug("Firebird defaultDb (config.fdb) with relative path configured, changing to discovered absolute values: "+mapPath);
                // Example: with the app root at C:\site\, "Database=config.fdb" becomes
                // "Database=C:\site\App_Data\config.fdb" and fbembed.dll becomes
                // C:\site\bin\fbembed.dll; Replace changes every occurrence.
                var newConnectionString = connectionString
                    .Replace("fbembed.dll", mapPath+"bin\\fbembed.dll")
                    .Replace(DefaultDbName, mapPath+"App_Data\\config.fdb");
                //make settings temporarily mutable:
                typeof(System.Configuration.ConfigurationElement).GetField("_bReadOnly", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(connectionStringSettings, false);
                // Settings loaded from the configuration file are read-only and their setter
                // throws, which is why the _bReadOnly flag is cleared by reflection before this
                // assignment.
                connectionStringSettings.ConnectionString = newConnectionString;
            }
        }

        private static bool IsDefaultDbAndRealativePath(string connectionString)
        {
            // Both markers must appear: "=config.fdb" matches the bare file name right after an
            // equals sign, and ServerType=1 marks the embedded server.
            return connectionString.Contains("="+DefaultDbName) && connectionString.Contains(EmbeddedServerType);
        }

        public FirebirdContext()
            : base(ConnectionName)
        {
        }
        #endregion

        #region Methods
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Properties<string>().Configure(
                c => { c.HasMaxLength(4000); });

            base.OnModelCreating(modelBuilder);
        }
        #endregion
    }
}
