/*
 * Entity Framework 6 migration that adds three tables for link synchronization. Each table is tied
 * by a cascading foreign key either to SyncProfiles or to another new table. Up creates the tables
 * in dependency order, and Down removes them in reverse. The Designer half of the partial class
 * supplies the migration Id and the Target model, which it reads from resources.
 */
namespace synchronizer.Db.Firebird.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public sealed partial class LinksSynchronization : DbMigration
    {
        public override void Up()
        {
            // Created first because ItemsLinkTypesMappings references its Id; deleting a
            // SyncProfile cascades to these configs and from there to their mappings.
            CreateTable(
                "dbo.ItemsLinkingConfigs",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        SyncProfile_Guid = c.Guid(nullable: false),
                    })
                .PrimaryKey(t => t.Id, name: "IX_ItemsLinksConfig_Id")
                .ForeignKey("dbo.SyncProfiles", t => t.SyncProfile_Guid, cascadeDelete: true, name: "FK_ItmLnkCfg_SyncP")
                .Index(t => t.SyncProfile_Guid, name: "IX_ItmLnkCfg_SyncP");
            
            // JiraLinkType may be null here, unlike in KnownItemsLinks; Reversed is a required
            // flag kept for each TFS-to-Jira type pair.
            CreateTable(
                "dbo.ItemsLinkTypesMappings",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        TfsLinkType = c.Int(nullable: false),
                        JiraLinkType = c.String(maxLength: 200),
                        Reversed = c.Boolean(nullable: false),
                        ItemsLinkingConfig_Id = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.ItemsLinkingConfigs", t => t.ItemsLinkingConfig_Id, cascadeDelete: true, name: "FK_LnkMapp_ItmLnkCfg")
                .Index(t => t.ItemsLinkingConfig_Id, name: "IX_LnkMapp_ItmLnkCfg");
            
            // The two composite indexes let a stored link be found from either system: by Jira
            // link type plus the two issue keys, or by TFS link type plus the two work item ids.
            CreateTable(
                "dbo.KnownItemsLinks",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        TfsLinkType = c.Int(nullable: false),
                        JiraIssue1Key = c.String(nullable: false, maxLength: 280),
                        JiraIssue2Key = c.String(nullable: false, maxLength: 280),
                        JiraLinkType = c.String(nullable: false, maxLength: 200),
                        TfsWorkItem1Id = c.Int(nullable: false),
                        TfsWorkItem2Id = c.Int(nullable: false),
                        SyncProfileGuid = c.Guid(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.SyncProfiles", t => t.SyncProfileGuid, cascadeDelete: true, name: "FK_KnownLnks_SyncP")
                .Index(t => new { t.JiraLinkType, t.JiraIssue1Key, t.JiraIssue2Key }, name: "IX_KnownItemsLink_Jira")
                .Index(t => new { t.TfsLinkType, t.TfsWorkItem1Id, t.TfsWorkItem2Id }, name: "IX_KnownItemsLink_TFS")
                .Index(t => t.SyncProfileGuid, name: "IX_FK_SyncProfileGuid");
        }
        
        /// <summary>
        /// Foreign keys go first, then indexes, then tables. ItemsLinkingConfigs is dropped last
        /// because ItemsLinkTypesMappings references it.
        /// </summary>
        public override void Down()
        {
            DropForeignKey("dbo.KnownItemsLinks", "FK_KnownLnks_SyncP");
            DropForeignKey("dbo.ItemsLinkingConfigs", "FK_ItmLnkCfg_SyncP");
            DropForeignKey("dbo.ItemsLinkTypesMappings", "FK_LnkMapp_ItmLnkCfg");
            DropIndex("dbo.KnownItemsLinks", "IX_FK_SyncProfileGuid");
            DropIndex("dbo.KnownItemsLinks", "IX_KnownItemsLink_TFS");
            DropIndex("dbo.KnownItemsLinks", "IX_KnownItemsLink_Jira");
            DropIndex("dbo.ItemsLinkTypesMappings", "IX_LnkMapp_ItmLnkCfg");
            DropIndex("dbo.ItemsLinkingConfigs", "IX_ItmLnkCfg_SyncP");
            DropTable("dbo.KnownItemsLinks");
            DropTable("dbo.ItemsLinkTypesMappings");
            DropTable("dbo.ItemsLinkingConfigs");
        }
    }
}
