/*
 * Configures Entity Framework 6 migrations for the SQL CE context, with automatic migrations off
 * and a fixed directory, context key and namespace. After migrations run, Seed resets the identity
 * seed of five tables to one past their highest Id and then encrypts stored passwords.
 */
using log4net;
using ZaldaLor.Synchronizer.Db.Migrations;
using System;
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.Linq;
using ZaldaLor.Synchronizer.Db.SQLCE;
using ZaldaLor.Synchronizer.Domain.Entity;
using System.Configuration;

namespace synchronizer.Db.SQLCE.Migrations
{
    internal sealed class Configuration : DbMigrationsConfiguration<SqlCEContext>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (Configuration));

        public Configuration()
        {
            AutomaticMigrationsEnabled = false;

            MigrationsDirectory = @"Db\SQLCE\Migrations";
            // Evaluates to "synchronizer.migrations.Configuration"; the migration history is kept
            // under this key, so changing it separates the database from its recorded migrations.
            ContextKey = nameof(synchronizer) + "." + "migrations" + "." + nameof(Configuration);
            // Evaluates to "synchronizer.Db.SQLCE.Migrations", the namespace the migration classes
            // live in.
            MigrationsNamespace = nameof(synchronizer) + "." + "Db" + "." + "SQLCE" + "." + nameof(Migrations);
        }

        protected override void Seed(SqlCEContext context)
        {
            // This fixes identity seeds broken after moving database to firebird
            FixIndentitySeedBrokenAfterFirebirdCompatibilityMigration(
                context, 
                nameof(SqlCEContext.ValueMappings),
                () => context.ValueMappings.Max(u => (int?)u.Id));

            FixIndentitySeedBrokenAfterFirebirdCompatibilityMigration(
                 context, 
                 nameof(SqlCEContext.FieldMappings),
                 () => context.FieldMappings.Max(u => (int?)u.Id));

            FixIndentitySeedBrokenAfterFirebirdCompatibilityMigration(
                context,
                nameof(SqlCEContext.SynchronizationErrors),
                () => context.SynchronizationErrors.Max(u => (int?)u.Id));

            FixIndentitySeedBrokenAfterFirebirdCompatibilityMigration(
                context,
                nameof(SqlCEContext.SynchronizationFilters),
                () => context.SynchronizationFilters.Max(u => (int?)u.Id));

            FixIndentitySeedBrokenAfterFirebirdCompatibilityMigration(
                context,
                nameof(SqlCEContext.Synchronizations),
                () => context.Synchronizations.Max(u => (int?)u.Id));

            // This migrates all existing passwords to encrypted form (has to be after Firebird migration)
            PasswordMigrator.EncryptPasswords(context);
        }

        /// <summary>
        /// The provider projects Id to int? so Max returns null on an empty table instead of
        /// throwing, and the table is then left alone. Example: a highest Id of 41 gives IDENTITY (
        /// 42, 1 ), so the next inserted row gets 42.
        /// </summary>
        private void FixIndentitySeedBrokenAfterFirebirdCompatibilityMigration(SqlCEContext context, string tableName, Func<int?> maxIdProvider)
        {
            var maxId = maxIdProvider();
            if (maxId.HasValue)
            {
                Log.Info($"Fixing identity next value for {tableName}, new: {maxId + 1}.");
                // DoNotEnsureTransaction keeps Entity Framework from wrapping the ALTER in a
                // transaction of its own.
                context.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, $@"ALTER TABLE {tableName} ALTER COLUMN Id IDENTITY ( {maxId + 1}, 1 );");
            }
        }
    }
}
