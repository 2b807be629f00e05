/*
 * Entity Framework context for the SQL CE store, configured through SqlCeConfiguration. Its static
 * constructor runs once before first use and sets the context to migrate the database to the
 * latest migration on initialization. A failure there is logged and rethrown, which leaves the
 * type unusable for the rest of the AppDomain.
 */
using System;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Validation;
using log4net;
using ZaldaLor.Synchronizer.Domain;

namespace ZaldaLor.Synchronizer.Db.SQLCE
{
    [DbConfigurationType(typeof(SqlCeConfiguration))]
    public class SqlCEContext : SynchronizerDbContext
    {
        public static readonly string ConnectionName = "SyncProfileContextConnection";
        private static readonly ILog Log = LogManager.GetLogger(typeof(SqlCEContext));

        static SqlCEContext()
        {
            try
            {
                Database.SetInitializer(new MigrateDatabaseToLatestVersion<SqlCEContext, global::synchronizer.Db.SQLCE.Migrations.Configuration>());
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }

        public SqlCEContext() : base(ConnectionName)
        {
            SqlQueryLogging(false);
        }

        /// <summary>
        /// contextOwnsConnection is false, so the caller keeps ownership of the passed connection
        /// and must dispose of it.
        /// </summary>
        public SqlCEContext(DbConnection connection) : base(connection, false)
        {
            SqlQueryLogging(false);
        }

        private void SqlQueryLogging(bool enable)
        {
            if (enable)
            {
                Database.Log = s =>
                {
                    foreach (var line in s.Replace("\r", "").TrimEnd('\n').Split('\n')) { }
                };
            }
        }
    }
}
