/*
 * Defines an Entity Framework code-first migration that adds a hierarchy of scan tables: Jira scan
 * configurations own TFS repositories, repositories own change sets, and each change set owns
 * check-in notes, changes, issue hits and project hits. Up creates the tables parent-first, and
 * Down removes indexes, then foreign keys, then tables child-first. Every child link is a required
 * foreign key with cascade delete, so removing one configuration row removes everything beneath
 * it.
 */
namespace synchronizer.Db.SQLCE.Migrations
{
    using System.Data.Entity.Migrations;
    using System;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    /// <summary>
    /// Implementing IMigrationMetadata lets the migrations framework identify this migration and
    /// compare its stored target model without extra attributes.
    /// </summary>
    public sealed class Add_CheckinsScans : DbMigration, IMigrationMetadata
    {
        /// <summary>
        /// The manager is keyed by this type, so it reads the resources embedded alongside this
        /// class; only the "Target" entry is looked up here.
        /// </summary>
        private readonly ResourceManager Resources = new ResourceManager(typeof(Add_CheckinsScans));
        
        string IMigrationMetadata.Id
        {
            // The migrations framework records this Id in its history table once the migration is
            // applied, so changing it makes the migration look unapplied and it would run again.
            get { return "201310181052082_Add_CheckinsScans"; }
        }
        
        string IMigrationMetadata.Source
        {
            // No source model is supplied by this migration.
            get { return null; }
        }
        
        string IMigrationMetadata.Target
        {
            // Returns the serialized model snapshot stored under "Target";
            // ResourceManager.GetString yields null if that entry is absent.
            get { return Resources.GetString("Target"); }
        }
        
        /// <summary>
        /// Tables are created in dependency order so that each foreign key's referenced table
        /// already exists when the key is declared.
        /// </summary>
        public override void Up()
        {
            // The Guid key has no identity option, so the application must supply each
            // configuration's key value.
            CreateTable(
                "dbo.JiraCheckinsScanConfigs",
                c => new
                    {
                        Guid = c.Guid(nullable: false),
                        JiraBaseUrl = c.String(maxLength: 4000),
                        JiraPassword = c.String(maxLength: 4000),
                    })
                .PrimaryKey(t => t.Guid);
            
            // Repositories require a configuration (non-nullable JiraCheckinsScanConfig_Guid), and
            // the index on that column speeds lookups and cascading deletes by configuration.
            CreateTable(
                "dbo.TfsRepositories",
                c => new
                    {
                        Guid = c.Guid(nullable: false),
                        TfsBaseUrl = c.String(maxLength: 4000),
                        TfsCollectionName = c.String(maxLength: 4000),
                        TfsProjectName = c.String(maxLength: 4000),
                        TfsUserName = c.String(maxLength: 4000),
                        TfsPassword = c.String(maxLength: 4000),
                        TfNamespace = c.String(maxLength: 4000),
                        RepositoryPath = c.String(maxLength: 4000),
                        LastScanStart = c.Long(nullable: false),
                        LastScanEnd = c.Long(nullable: false),
                        CreateDate = c.Long(nullable: false),
                        CreateDateUTC = c.DateTime(nullable: false),
                        Position = c.Int(nullable: false),
                        ScanInterval = c.Int(nullable: false),
                        Enabled = c.Boolean(nullable: false),
                        JiraCheckinsScanConfig_Guid = c.Guid(nullable: false),
                    })
                .PrimaryKey(t => t.Guid)
                .ForeignKey("dbo.JiraCheckinsScanConfigs", t => t.JiraCheckinsScanConfig_Guid, cascadeDelete: true)
                .Index(t => t.JiraCheckinsScanConfig_Guid);
            
            // Change sets use a database-generated integer key, and deleting a repository cascades
            // to its change sets and, through the keys below, to their notes, changes and hits.
            CreateTable(
                "dbo.TfsChangeSets",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Version = c.Long(nullable: false),
                        ChangeSetDate = c.DateTime(nullable: false),
                        Owner = c.String(maxLength: 4000),
                        Status = c.Int(nullable: false),
                        Comment = c.String(),
                        TfsRepository_Guid = c.Guid(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.TfsRepositories", t => t.TfsRepository_Guid, cascadeDelete: true)
                .Index(t => t.TfsRepository_Guid);
            
            // Name is capped at 4000 characters while Value has no maxLength, so long note values
            // are allowed.
            CreateTable(
                "dbo.TfsCheckinNotes",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Name = c.String(maxLength: 4000),
                        Value = c.String(),
                        TfsChangeSet_Id = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.TfsChangeSets", t => t.TfsChangeSet_Id, cascadeDelete: true)
                .Index(t => t.TfsChangeSet_Id);
            
            // Changes cascade with their change set; SourceServerItem has no length cap.
            CreateTable(
                "dbo.TfsChanges",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        SourceServerItem = c.String(),
                        Version = c.Long(nullable: false),
                        ItemId = c.Int(nullable: false),
                        PolicyOverride = c.Boolean(nullable: false),
                        TfsChangeSet_Id = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.TfsChangeSets", t => t.TfsChangeSet_Id, cascadeDelete: true)
                .Index(t => t.TfsChangeSet_Id);
            
            // Issue hits hang off a change set; UniqueId is required but nothing here declares it
            // unique.
            CreateTable(
                "dbo.IssueHits",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Issue = c.String(maxLength: 4000),
                        UniqueId = c.Guid(nullable: false),
                        TfsChangeSet_Id = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.TfsChangeSets", t => t.TfsChangeSet_Id, cascadeDelete: true)
                .Index(t => t.TfsChangeSet_Id);
            
            // Project hits mirror the issue-hit shape with a Project string in place of Issue.
            CreateTable(
                "dbo.ProjectHits",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Project = c.String(maxLength: 4000),
                        UniqueId = c.Guid(nullable: false),
                        TfsChangeSet_Id = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.TfsChangeSets", t => t.TfsChangeSet_Id, cascadeDelete: true)
                .Index(t => t.TfsChangeSet_Id);
            
        }
        
        /// <summary>
        /// Reverses Up in three passes: indexes, then foreign keys, then tables, so no table is
        /// dropped while another table's key still references it.
        /// </summary>
        public override void Down()
        {
            DropIndex("dbo.ProjectHits", new[] { "TfsChangeSet_Id" });
            DropIndex("dbo.IssueHits", new[] { "TfsChangeSet_Id" });
            DropIndex("dbo.TfsChanges", new[] { "TfsChangeSet_Id" });
            DropIndex("dbo.TfsCheckinNotes", new[] { "TfsChangeSet_Id" });
            DropIndex("dbo.TfsChangeSets", new[] { "TfsRepository_Guid" });
            DropIndex("dbo.TfsRepositories", new[] { "JiraCheckinsScanConfig_Guid" });
            // Foreign keys are removed child-first, ending with the repository-to-configuration
            // link.
            DropForeignKey("dbo.ProjectHits", "TfsChangeSet_Id", "dbo.TfsChangeSets");
            DropForeignKey("dbo.IssueHits", "TfsChangeSet_Id", "dbo.TfsChangeSets");
            DropForeignKey("dbo.TfsChanges", "TfsChangeSet_Id", "dbo.TfsChangeSets");
            DropForeignKey("dbo.TfsCheckinNotes", "TfsChangeSet_Id", "dbo.TfsChangeSets");
            DropForeignKey("dbo.TfsChangeSets", "TfsRepository_Guid", "dbo.TfsRepositories");
            DropForeignKey("dbo.TfsRepositories", "JiraCheckinsScanConfig_Guid", "dbo.JiraCheckinsScanConfigs");
            // Tables are dropped leaf-first; JiraCheckinsScanConfigs goes last because every other
            // table depends on it directly or through TfsRepositories.
            DropTable("dbo.ProjectHits");
            DropTable("dbo.IssueHits");
            DropTable("dbo.TfsChanges");
            DropTable("dbo.TfsCheckinNotes");
            DropTable("dbo.TfsChangeSets");
            DropTable("dbo.TfsRepositories");
            DropTable("dbo.JiraCheckinsScanConfigs");
        }
    }
}
