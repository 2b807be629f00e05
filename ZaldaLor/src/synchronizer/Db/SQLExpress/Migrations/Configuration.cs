/*
 * Configures code-first migrations for SqlExpressContext so that only explicit migration classes
 * change the schema, tracked under a fixed context key and namespace.
 */
using System.Data.Entity.Migrations;
using ZaldaLor.Synchronizer.Db.SQLExpress;

namespace synchronizer.Db.SQLExpress.Migrations
{
    using System.Data.Entity;
    using log4net;

    internal sealed class Configuration : DbMigrationsConfiguration<SqlExpressContext>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Configuration));

        public Configuration()
        {
            // With automatic migrations off, model changes that have no matching migration are not
            // applied.
            AutomaticMigrationsEnabled = false;
            MigrationsDirectory = @"Db\SQLExpress\Migrations";
            // nameof yields only the last identifier, so this evaluates to
            // ZaldaLor.Synchronizer.Db.SQLExpress.Migrations.Configuration.
            ContextKey = $"{nameof(ZaldaLor)}.{nameof(ZaldaLor.Synchronizer)}.{nameof(ZaldaLor.Synchronizer.Db)}.{nameof(ZaldaLor.Synchronizer.Db.SQLExpress)}.Migrations.{nameof(Configuration)}";
            MigrationsNamespace = $"{nameof(ZaldaLor)}.{nameof(ZaldaLor.Synchronizer)}.{nameof(ZaldaLor.Synchronizer.Db)}.{nameof(ZaldaLor.Synchronizer.Db.SQLExpress)}.Migrations";
        }
    }
}
