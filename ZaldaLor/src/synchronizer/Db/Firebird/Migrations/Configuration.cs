/*
 * Configures Entity Framework migrations for the Firebird context and runs a password step after
 * each update. It routes SQL generation through a subclass of the Firebird generator. That
 * subclass rewrites the SQL for added columns, removing CAST wrappers around literal values while
 * leaving other operations unchanged.
 */
namespace synchronizer.Db.Firebird.Migrations
{
    using ZaldaLor.Synchronizer.Db;
    using ZaldaLor.Synchronizer.Db.Firebird;
    using EntityFramework.Firebird;
    using FirebirdSql.Data.FirebirdClient;
    using ZaldaLor.Synchronizer.Db.Migrations;
    using System.Data.Entity;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Data.Entity.Migrations.Model;
    using System.Data.Entity.Migrations.Sql;

    internal sealed class Configuration : DbMigrationsConfiguration<FirebirdContext>
    {
        public Configuration()
        {
            // With automatic migrations off, schema changes come only from explicit migration
            // classes in this namespace.
            AutomaticMigrationsEnabled = false;
            MigrationsDirectory = @"Db\Firebird\Migrations";
            MigrationsNamespace = "synchronizer.Db.Firebird.Migrations";
            // The generator is registered under the Firebird provider name, so every AddColumn
            // operation for that provider passes through the rewrite below.
            SetSqlGenerator("FirebirdSql.Data.FirebirdClient", new FBMigrationSqlGeneratorWithSqlFixes());
        }

        protected override void Seed(FirebirdContext context)
        {
            // Seed runs after each database update, so this call happens on every update, not only
            // the first.
            PasswordMigrator.EncryptPasswords(context);
        }
    }

    public class FBMigrationSqlGeneratorWithSqlFixes : FbMigrationSqlGenerator
    {
        protected override System.Collections.Generic.IEnumerable<MigrationStatement> Generate(AddColumnOperation operation)
        {
            var fullImplementation = base.Generate(operation);
            foreach (var migrationStatement in fullImplementation)
            {
                var str = migrationStatement.Sql;
                str = FixVarcharCastingInSqlString(str);
                str = FixSmallintCastingInSqlString(str);
                // If neither rewrite changed the text, the original statement object is yielded as
                // it is. Otherwise a new statement is built from the rewritten SQL.
                if (str.Equals(migrationStatement.Sql))
                {
                    yield return migrationStatement;
                }
                else
                {
                    yield return Statement(str);
                }
            }
        }

        private string FixVarcharCastingInSqlString(string sqlString)
        {
            // Strips a cast around a quoted literal. For example, "DEFAULT CAST('abc' AS
            // VARCHAR(10)) NOT NULL" becomes "DEFAULT 'abc' NOT NULL". The greedy leading group
            // means that one cast per line is rewritten.
            var regex = new System.Text.RegularExpressions.Regex(@"(.*)(CAST\([-_a-zA-Z0-9]*)(\'[_a-zA-Z0-8 ]*\')( AS VARCHAR\([0-9]+\)\))(.*)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (regex.Match(sqlString).Success)
            {
                return regex.Replace(sqlString, m => m.Groups[1]?.ToString() + m.Groups[3]?.ToString() + m.Groups[5]?.ToString());
            }
            return sqlString;
        }

        private string FixSmallintCastingInSqlString(string sqlString)
        {
            // For example, "DEFAULT CAST(0 AS SMALLINT) NOT NULL" becomes "DEFAULT 0 NOT NULL".
            // Only plain unsigned integer literals match.
            var regex = new System.Text.RegularExpressions.Regex(@"(.*)(CAST\(([0-9]+) AS SMALLINT\))(.*)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (regex.Match(sqlString).Success)
            {
                return regex.Replace(sqlString, m => m.Groups[1]?.ToString() + m.Groups[3]?.ToString() + m.Groups[4]?.ToString());
            }
            return sqlString;
        }

        public FBMigrationSqlGeneratorWithSqlFixes()
            : base(null)
        {
        }
    }
}
