/*
 * Entity Framework context for the SQL Express database. Its static constructor registers, once,
 * an initializer that brings the database to the latest migration on first use, and a failure
 * there is logged and rethrown. The context either opens its own connection from the named
 * connection string or runs on a connection supplied by the caller.
 */
using System;
using System.Data.Common;
using System.Data.Entity;
using log4net;
using synchronizer.Db.SQLExpress.Migrations;
using ZaldaLor.Synchronizer.Domain;

namespace ZaldaLor.Synchronizer.Db.SQLExpress
{
    [DbConfigurationType(typeof (SqlExpressConfiguration))]
    public class SqlExpressContext : SynchronizerDbContext
    {
        #region Static Fields
        public static readonly string ConnectionName = "SyncProfileContextExpressConnection";
        private static readonly ILog Log = LogManager.GetLogger(typeof (SqlExpressContext));
        #endregion

        #region Constructors and Destructors
        static SqlExpressContext()
        {
            try
            {
                Database.SetInitializer(
                    new MigrateDatabaseToLatestVersion<SqlExpressContext, global::synchronizer.Db.SQLExpress.Migrations.Configuration>());
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }

        public SqlExpressContext() : base(ConnectionName)
        {
            // With false, SqlQueryLogging leaves Database.Log unset.
            SqlQueryLogging(false);
        }

        public SqlExpressContext(DbConnection connection)
            : base(connection, false)
        {
            SqlQueryLogging(false);
        }
        #endregion

        #region Methods
        private void SqlQueryLogging(bool enable)
        {
            if (enable)
            {
                Database.Log = consoleOutput => {
                    string[] readingLines = consoleOutput.Replace("\r", "").TrimEnd('\n').Split('\n');

                    foreach (var line in readingLines)
                    {
                    }
                };
            }
        }
        #endregion
    }
}
