/*
 * Creates the KnownHierarchyLinks table, where each row pairs a child and a primary item by Jira
 * issue key and by TFS work item id under one sync profile. Down removes the key, indexes and
 * table that Up creates.
 */
namespace synchronizer.Db.SQLCE.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class Add_Known_Hierarchy_Links_Table : DbMigration
    {
        public override void Up()
        {
            // The database generates Id. SyncProfileGuid references SyncProfiles with cascade
            // delete, so removing a profile also removes its links. The two non-unique indexes
            // cover the child Jira key and the child work item id.
            CreateTable(
                "dbo.KnownHierarchyLinks",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        ChildJiraIssueKey = c.String(nullable: false, maxLength: 256),
                        PrimaryJiraIssueKey = c.String(nullable: false, maxLength: 256),
                        ChildTfsWorkItemId = c.Int(nullable: false),
                        PrimaryTfsWorkItemId = c.Int(nullable: false),
                        SyncProfileGuid = c.Guid(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.SyncProfiles", t => t.SyncProfileGuid, cascadeDelete: true)
                .Index(t => t.ChildJiraIssueKey, name: "IX_KnownHierarchyLink_Jira")
                .Index(t => t.ChildTfsWorkItemId, name: "IX_KnownHierarchyLink_Tfs")
                .Index(t => t.SyncProfileGuid, name: "IX_FK_KHL_SyncProfileGuid");
        }
        
        public override void Down()
        {
            // Reverses Up: the foreign key goes first, then the three named indexes, then the
            // table.
            DropForeignKey("dbo.KnownHierarchyLinks", "SyncProfileGuid", "dbo.SyncProfiles");
            DropIndex("dbo.KnownHierarchyLinks", "IX_FK_KHL_SyncProfileGuid");
            DropIndex("dbo.KnownHierarchyLinks", "IX_KnownHierarchyLink_Tfs");
            DropIndex("dbo.KnownHierarchyLinks", "IX_KnownHierarchyLink_Jira");
            DropTable("dbo.KnownHierarchyLinks");
        }
    }
}
