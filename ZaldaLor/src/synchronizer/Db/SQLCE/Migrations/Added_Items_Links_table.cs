/*
 * Schema migration that adds a table recording pairs of linked Jira issues and TFS work items,
 * each row owned by a sync profile. Up creates the table with its key, foreign key and indexes,
 * and Down removes them in reverse order. The metadata half of the class supplies the migration id
 * and the stored model.
 */
namespace synchronizer.Db.SQLCE.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class Added_Items_Links_table : DbMigration
    {
        public override void Up()
        {
            // Rows are removed together with their sync profile because of cascadeDelete. The two
            // composite indexes allow a link to be found from the Jira side (link type plus both
            // issue keys) or from the TFS side (link type plus both work item ids).
            CreateTable(
                "dbo.KnownItemsLinks",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        JiraLinkType = c.String(nullable: false, maxLength: 280),
                        TfsLinkType = c.String(nullable: false, maxLength: 280),
                        JiraIssue1Key = c.String(nullable: false, maxLength: 200),
                        JiraIssue2Key = c.String(nullable: false, maxLength: 200),
                        TfsWorkItem1Id = c.Int(nullable: false),
                        TfsWorkItem2Id = c.Int(nullable: false),
                        SyncProfileGuid = c.Guid(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.SyncProfiles", t => t.SyncProfileGuid, cascadeDelete: true)
                .Index(t => new { t.JiraLinkType, t.JiraIssue1Key, t.JiraIssue2Key }, name: "IX_KnownItemsLink_Jira")
                .Index(t => new { t.TfsLinkType, t.TfsWorkItem1Id, t.TfsWorkItem2Id }, name: "IX_KnownItemsLink_TFS")
                .Index(t => t.SyncProfileGuid, name: "IX_FK_SyncProfileGuid");
            
        }
        
        public override void Down()
        {
            // Undoes Up in reverse order: the constraint first, then the indexes, and the table
            // last.
            DropForeignKey("dbo.KnownItemsLinks", "SyncProfileGuid", "dbo.SyncProfiles");
            DropIndex("dbo.KnownItemsLinks", "IX_FK_SyncProfileGuid");
            DropIndex("dbo.KnownItemsLinks", "IX_KnownItemsLink_TFS");
            DropIndex("dbo.KnownItemsLinks", "IX_KnownItemsLink_Jira");
            DropTable("dbo.KnownItemsLinks");
        }
    }
}
