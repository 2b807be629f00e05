/*
 * Names of the HTTP headers that carry the migration id and the synchronizer id.
 */
namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration
{
	public static class MigrationHeaders
	{
		public const string MIGRATION_ID = "X-MIGRATION-ID";
        public const string SYNCHRONIZER_ID = "X-MIGRATION-SYNCHRONIZER-ID";
    }
}
