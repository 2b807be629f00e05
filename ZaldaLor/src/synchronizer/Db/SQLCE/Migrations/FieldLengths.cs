namespace synchronizer.Db.SQLCE.Migrations
{
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed class FieldLengths : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(FieldLengths));
        
        string IMigrationMetadata.Id
        {
            get { return "201709211348100_FieldLengths"; }
        }
        
        string IMigrationMetadata.Source
        {
            get { return null; }
        }
        
        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }
        
        public override void Up()
        {
            Sql("UPDATE SynchronizationErrors SET ErrorSummary = SUBSTRING(ErrorSummary, 0, 500)");

            DropPrimaryKey("dbo.ApplicationSettings");
            AlterColumn("dbo.ApplicationSettings", "Key", c => c.String(nullable: false, maxLength: 128));
            AlterColumn("dbo.TfsChangeSets", "GitSha", c => c.String(maxLength: 40));
            AlterColumn("dbo.TfsChangeSets", "Author", c => c.String(maxLength: 500));
            AlterColumn("dbo.TfsCheckinNotes", "Name", c => c.String(maxLength: 500));
            AlterColumn("dbo.ProjectHits", "ProjectKey", c => c.String(maxLength: 256));
            AlterColumn("dbo.TfsRepositories", "Url", c => c.String(maxLength: 2000));
            AlterColumn("dbo.TfsRepositories", "UserName", c => c.String(maxLength: 256));
            AlterColumn("dbo.TfsRepositories", "Domain", c => c.String(maxLength: 500));
            AlterColumn("dbo.TfsRepositories", "Password", c => c.String(maxLength: 500));
            AlterColumn("dbo.TfsRepositories", "Collection", c => c.String(maxLength: 500));
            AlterColumn("dbo.TfsRepositories", "Folder", c => c.String(maxLength: 260));
            AlterColumn("dbo.TfsRepositories", "Version", c => c.String(maxLength: 10));
            AlterColumn("dbo.TfsRepositories", "GitRepoId", c => c.String(maxLength: 40));
            AlterColumn("dbo.TfsRepositories", "GitRepoName", c => c.String(maxLength: 200));
            AlterColumn("dbo.TfsRepositories", "GitProject", c => c.String(maxLength: 500));
            AlterColumn("dbo.TfsRepositories", "GitLatestKnownHash", c => c.String(maxLength: 40));
            AlterColumn("dbo.TfsRepositories", "GitStartHash", c => c.String(maxLength: 40));
            AlterColumn("dbo.JiraCheckinsScanConfigs", "JiraUrl", c => c.String(maxLength: 2000));
            AlterColumn("dbo.FieldMappings", "JiraField", c => c.String(maxLength: 255));
            AlterColumn("dbo.FieldMappings", "TfsField", c => c.String(maxLength: 500));
            AlterColumn("dbo.FieldMappings", "JiraDefaultValue", c => c.String(maxLength: 2000));
            AlterColumn("dbo.FieldMappings", "TfsDefaultValue", c => c.String(maxLength: 2000));
            AlterColumn("dbo.FieldMappings", "JiraType", c => c.String(maxLength: 500));
            AlterColumn("dbo.FieldMappings", "JiraCustomFieldName", c => c.String(maxLength: 255));
            AlterColumn("dbo.FieldMappings", "TfsType", c => c.String(maxLength: 500));
            AlterColumn("dbo.FieldMappings", "TfsListSeparator", c => c.String(maxLength: 10));
            AlterColumn("dbo.SyncProfiles", "Name", c => c.String(maxLength: 500));
            AlterColumn("dbo.SyncProfiles", "TfsUrl", c => c.String(maxLength: 2000));
            AlterColumn("dbo.SyncProfiles", "TfsUser", c => c.String(maxLength: 256));
            AlterColumn("dbo.SyncProfiles", "TfsDomain", c => c.String(maxLength: 500));
            AlterColumn("dbo.SyncProfiles", "TfsPassword", c => c.String(maxLength: 500));
            AlterColumn("dbo.SyncProfiles", "TfsCollection", c => c.String(maxLength: 500));
            AlterColumn("dbo.SyncProfiles", "TfsProject", c => c.String(maxLength: 500));
            AlterColumn("dbo.SyncProfiles", "TfsJiraCustomFieldName", c => c.String(maxLength: 255));
            AlterColumn("dbo.SyncProfiles", "TfsJiraReporter", c => c.String(maxLength: 256));
            AlterColumn("dbo.SyncProfiles", "JiraUrl", c => c.String(maxLength: 2000));
            AlterColumn("dbo.SyncProfiles", "JiraUser", c => c.String(maxLength: 256));
            AlterColumn("dbo.SyncProfiles", "JiraPassword", c => c.String(maxLength: 500));
            AlterColumn("dbo.SyncProfiles", "JiraProject", c => c.String(maxLength: 500));
            AlterColumn("dbo.SyncProfiles", "JiraTfsCustomFieldId", c => c.String(maxLength: 255));
            AlterColumn("dbo.SyncProfiles", "CustomAdHost", c => c.String(maxLength: 2000));
            AlterColumn("dbo.SyncProfiles", "CustomAdLogin", c => c.String(maxLength: 256));
            AlterColumn("dbo.SyncProfiles", "CustomAdPassword", c => c.String(maxLength: 500));
            AlterColumn("dbo.SyncProfiles", "CustomAdIdentityType", c => c.String(maxLength: 500));
            AlterColumn("dbo.SyncProfiles", "TfsLinkTypeForSubtasks", c => c.String(maxLength: 500));
            AlterColumn("dbo.SynchronizationErrors", "JiraIssueKey", c => c.String(maxLength: 256));
            AlterColumn("dbo.SynchronizationErrors", "TfsWorkItemId", c => c.String(maxLength: 500));
            AlterColumn("dbo.SynchronizationErrors", "ErrorSummary", c => c.String(maxLength: 500));
            AlterColumn("dbo.SynchronizationErrors", "JiraField", c => c.String(maxLength: 255));
            AlterColumn("dbo.SynchronizationErrors", "TfsField", c => c.String(maxLength: 500));
            AlterColumn("dbo.SynchronizationErrors", "JiraType", c => c.String(maxLength: 500));
            AlterColumn("dbo.SynchronizationErrors", "JiraCustomFieldName", c => c.String(maxLength: 255));
            AlterColumn("dbo.SynchronizationErrors", "TfsType", c => c.String(maxLength: 500));
            AlterColumn("dbo.Synchronizations", "IssueKey", c => c.String(maxLength: 256));
            AlterColumn("dbo.Synchronizations", "WorkItemId", c => c.String(maxLength: 500));
            AddPrimaryKey("dbo.ApplicationSettings", "Key");
            DropColumn("dbo.TfsChanges", "GitOldPath");
            DropColumn("dbo.TfsChanges", "GitOid");
            DropColumn("dbo.TfsChanges", "GitOldOid");
            DropColumn("dbo.TfsChanges", "GitMode");
            DropColumn("dbo.TfsChanges", "GitOldMode");
            DropColumn("dbo.SynchronizationErrors", "ForceSynchronization");
            DropColumn("dbo.SynchronizationErrors", "IssueUrl");
            DropColumn("dbo.SynchronizationErrors", "WorkItemUrl");
            DropColumn("dbo.SynchronizationErrors", "Discriminator");
        }
        
        public override void Down()
        {
            AddColumn("dbo.SynchronizationErrors", "Discriminator", c => c.String(nullable: false, maxLength: 128));
            AddColumn("dbo.SynchronizationErrors", "WorkItemUrl", c => c.String(maxLength: 4000));
            AddColumn("dbo.SynchronizationErrors", "IssueUrl", c => c.String(maxLength: 4000));
            AddColumn("dbo.SynchronizationErrors", "ForceSynchronization", c => c.Boolean());
            AddColumn("dbo.TfsChanges", "GitOldMode", c => c.Int(nullable: false));
            AddColumn("dbo.TfsChanges", "GitMode", c => c.Int(nullable: false));
            AddColumn("dbo.TfsChanges", "GitOldOid", c => c.String(maxLength: 4000));
            AddColumn("dbo.TfsChanges", "GitOid", c => c.String(maxLength: 4000));
            AddColumn("dbo.TfsChanges", "GitOldPath", c => c.String());
            DropPrimaryKey("dbo.ApplicationSettings");
            AlterColumn("dbo.Synchronizations", "WorkItemId", c => c.String(maxLength: 4000));
            AlterColumn("dbo.Synchronizations", "IssueKey", c => c.String(maxLength: 4000));
            AlterColumn("dbo.SynchronizationErrors", "TfsType", c => c.String(maxLength: 4000));
            AlterColumn("dbo.SynchronizationErrors", "JiraCustomFieldName", c => c.String(maxLength: 4000));
            AlterColumn("dbo.SynchronizationErrors", "JiraType", c => c.String(maxLength: 4000));
            AlterColumn("dbo.SynchronizationErrors", "TfsField", c => c.String(maxLength: 4000));
            AlterColumn("dbo.SynchronizationErrors", "JiraField", c => c.String(maxLength: 4000));
            AlterColumn("dbo.SynchronizationErrors", "ErrorSummary", c => c.String(maxLength: 4000));
            AlterColumn("dbo.SynchronizationErrors", "TfsWorkItemId", c => c.String(maxLength: 4000));
            AlterColumn("dbo.SynchronizationErrors", "JiraIssueKey", c => c.String(maxLength: 4000));
            AlterColumn("dbo.SyncProfiles", "TfsLinkTypeForSubtasks", c => c.String(maxLength: 4000));
            AlterColumn("dbo.SyncProfiles", "CustomAdIdentityType", c => c.String(maxLength: 4000));
            AlterColumn("dbo.SyncProfiles", "CustomAdPassword", c => c.String(maxLength: 4000));
            AlterColumn("dbo.SyncProfiles", "CustomAdLogin", c => c.String(maxLength: 4000));
            AlterColumn("dbo.SyncProfiles", "CustomAdHost", c => c.String(maxLength: 4000));
            AlterColumn("dbo.SyncProfiles", "JiraTfsCustomFieldId", c => c.String(maxLength: 4000));
            AlterColumn("dbo.SyncProfiles", "JiraProject", c => c.String(maxLength: 4000));
            AlterColumn("dbo.SyncProfiles", "JiraPassword", c => c.String(maxLength: 4000));
            AlterColumn("dbo.SyncProfiles", "JiraUser", c => c.String(maxLength: 4000));
            AlterColumn("dbo.SyncProfiles", "JiraUrl", c => c.String(maxLength: 4000));
            AlterColumn("dbo.SyncProfiles", "TfsJiraReporter", c => c.String(maxLength: 4000));
            AlterColumn("dbo.SyncProfiles", "TfsJiraCustomFieldName", c => c.String(maxLength: 4000));
            AlterColumn("dbo.SyncProfiles", "TfsProject", c => c.String(maxLength: 4000));
            AlterColumn("dbo.SyncProfiles", "TfsCollection", c => c.String(maxLength: 4000));
            AlterColumn("dbo.SyncProfiles", "TfsPassword", c => c.String(maxLength: 4000));
            AlterColumn("dbo.SyncProfiles", "TfsDomain", c => c.String(maxLength: 4000));
            AlterColumn("dbo.SyncProfiles", "TfsUser", c => c.String(maxLength: 4000));
            AlterColumn("dbo.SyncProfiles", "TfsUrl", c => c.String(maxLength: 4000));
            AlterColumn("dbo.SyncProfiles", "Name", c => c.String(maxLength: 4000));
            AlterColumn("dbo.FieldMappings", "TfsListSeparator", c => c.String(maxLength: 4000));
            AlterColumn("dbo.FieldMappings", "TfsType", c => c.String(maxLength: 4000));
            AlterColumn("dbo.FieldMappings", "JiraCustomFieldName", c => c.String(maxLength: 4000));
            AlterColumn("dbo.FieldMappings", "JiraType", c => c.String(maxLength: 4000));
            AlterColumn("dbo.FieldMappings", "TfsDefaultValue", c => c.String(maxLength: 4000));
            AlterColumn("dbo.FieldMappings", "JiraDefaultValue", c => c.String(maxLength: 4000));
            AlterColumn("dbo.FieldMappings", "TfsField", c => c.String(maxLength: 4000));
            AlterColumn("dbo.FieldMappings", "JiraField", c => c.String(maxLength: 4000));
            AlterColumn("dbo.JiraCheckinsScanConfigs", "JiraUrl", c => c.String(maxLength: 4000));
            AlterColumn("dbo.TfsRepositories", "GitStartHash", c => c.String(maxLength: 4000));
            AlterColumn("dbo.TfsRepositories", "GitLatestKnownHash", c => c.String(maxLength: 4000));
            AlterColumn("dbo.TfsRepositories", "GitProject", c => c.String(maxLength: 4000));
            AlterColumn("dbo.TfsRepositories", "GitRepoName", c => c.String(maxLength: 4000));
            AlterColumn("dbo.TfsRepositories", "GitRepoId", c => c.String(maxLength: 4000));
            AlterColumn("dbo.TfsRepositories", "Version", c => c.String(maxLength: 4000));
            AlterColumn("dbo.TfsRepositories", "Folder", c => c.String(maxLength: 4000));
            AlterColumn("dbo.TfsRepositories", "Collection", c => c.String(maxLength: 4000));
            AlterColumn("dbo.TfsRepositories", "Password", c => c.String(maxLength: 4000));
            AlterColumn("dbo.TfsRepositories", "Domain", c => c.String(maxLength: 4000));
            AlterColumn("dbo.TfsRepositories", "UserName", c => c.String(maxLength: 4000));
            AlterColumn("dbo.TfsRepositories", "Url", c => c.String(maxLength: 4000));
            AlterColumn("dbo.ProjectHits", "ProjectKey", c => c.String(maxLength: 4000));
            AlterColumn("dbo.TfsCheckinNotes", "Name", c => c.String(maxLength: 4000));
            AlterColumn("dbo.TfsChangeSets", "Author", c => c.String(maxLength: 4000));
            AlterColumn("dbo.TfsChangeSets", "GitSha", c => c.String(maxLength: 4000));
            AlterColumn("dbo.ApplicationSettings", "Key", c => c.String(nullable: false, maxLength: 4000));
            AddPrimaryKey("dbo.ApplicationSettings", "Key");
        }
    }
}
