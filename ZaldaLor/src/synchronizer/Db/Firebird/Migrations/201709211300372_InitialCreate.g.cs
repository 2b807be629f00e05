namespace synchronizer.Db.Firebird.Migrations
{
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    
    public sealed partial class InitialCreate : DbMigration, IMigrationMetadata
    {
        public override void Down()
        {
            DropForeignKey("dbo.Synchronizations", "SyncProfile_Guid", "dbo.SyncProfiles");
            DropForeignKey("dbo.SynchronizationFilters", "SyncProfile_Guid", "dbo.SyncProfiles");
            DropForeignKey("dbo.SynchronizationErrors", "SyncProfile_Guid", "dbo.SyncProfiles");
            DropForeignKey("dbo.FieldMappings", "SyncProfile_Guid", "dbo.SyncProfiles");
            DropForeignKey("dbo.ValueMappings", "FieldMapping_Id", "dbo.FieldMappings");
            DropForeignKey("dbo.TfsRepositories", "JiraCheckinsScanConfig_Guid", "dbo.JiraCheckinsScanConfigs");
            DropForeignKey("dbo.GitCommitIndexItems", "TfsRepository_Guid", "dbo.TfsRepositories");
            DropForeignKey("dbo.TfsChangeSets", "TfsRepository_Guid", "dbo.TfsRepositories");
            DropForeignKey("dbo.ProjectHits", "TfsChangeSet_Id", "dbo.TfsChangeSets");
            DropForeignKey("dbo.IssueHits", "TfsChangeSet_Id", "dbo.TfsChangeSets");
            DropForeignKey("dbo.TfsCheckinNotes", "TfsChangeSet_Id", "dbo.TfsChangeSets");
            DropForeignKey("dbo.TfsChanges", "TfsChangeSet_Id", "dbo.TfsChangeSets");
            DropIndex("dbo.Synchronizations", new[] { "SyncProfile_Guid" });
            DropIndex("dbo.SynchronizationFilters", new[] { "SyncProfile_Guid" });
            DropIndex("dbo.SynchronizationErrors", new[] { "SyncProfile_Guid" });
            DropIndex("dbo.ValueMappings", new[] { "FieldMapping_Id" });
            DropIndex("dbo.FieldMappings", new[] { "SyncProfile_Guid" });
            DropIndex("dbo.GitCommitIndexItems", new[] { "TfsRepository_Guid" });
            DropIndex("dbo.TfsRepositories", new[] { "JiraCheckinsScanConfig_Guid" });
            DropIndex("dbo.ProjectHits", new[] { "TfsChangeSet_Id" });
            DropIndex("dbo.IssueHits", new[] { "TfsChangeSet_Id" });
            DropIndex("dbo.IssueHits", "IX_IssueKey_Repo");
            DropIndex("dbo.TfsCheckinNotes", new[] { "TfsChangeSet_Id" });
            DropIndex("dbo.TfsChangeSets", new[] { "TfsRepository_Guid" });
            DropIndex("dbo.TfsChanges", new[] { "TfsChangeSet_Id" });
            DropTable("dbo.Synchronizations");
            DropTable("dbo.SynchronizationFilters");
            DropTable("dbo.SynchronizationErrors");
            DropTable("dbo.SyncProfiles");
            DropTable("dbo.ValueMappings");
            DropTable("dbo.FieldMappings");
            DropTable("dbo.JiraCheckinsScanConfigs");
            DropTable("dbo.GitCommitIndexItems");
            DropTable("dbo.TfsRepositories");
            DropTable("dbo.ProjectHits");
            DropTable("dbo.IssueHits");
            DropTable("dbo.TfsCheckinNotes");
            DropTable("dbo.TfsChangeSets");
            DropTable("dbo.TfsChanges");
            DropTable("dbo.ApplicationSettings");
        }
        
        string IMigrationMetadata.Id
        {
            get { return "201709211300372_InitialCreate"; }
        }
        
        string IMigrationMetadata.Source
        {
            get { return null; }
        }
        
        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }

        readonly global::System.Resources.ResourceManager Resources = new global::System.Resources.ResourceManager(typeof(InitialCreate));
    }
}
