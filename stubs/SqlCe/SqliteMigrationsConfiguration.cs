// Stands in for the SQL CE migrations configuration on the SQLite file: the coded SQL CE migrations cannot build this
// model's schema (no model resources, gaps in the chain), so EF's automatic migration builds it from the current model
// with the SQLite generator. Web.config's entityFramework contexts section names it as the initializer of a context.
using System.Data.Entity;
using System.Data.Entity.Migrations;

namespace SqlCe.Stub
{
    public class SqliteMigrationsConfiguration<TContext> : DbMigrationsConfiguration<TContext> where TContext : DbContext
    {
        public SqliteMigrationsConfiguration()
        {
            AutomaticMigrationsEnabled = true;
            AutomaticMigrationDataLossAllowed = false;
            // This assembly holds no coded migrations: the schema comes from the model alone.
            MigrationsAssembly = typeof(SqliteMigrationsConfiguration<>).Assembly;
            MigrationsNamespace = typeof(SqliteMigrationsConfiguration<>).Namespace;
            ContextKey = typeof(TContext).FullName;
            SetSqlGenerator(SqliteMigrationSqlGenerator.ProviderInvariantName, new SqliteMigrationSqlGenerator());
        }
    }
}
