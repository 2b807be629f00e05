/*
 * Creates the KnownHierarchyLinks table, where each row pairs a parent and child Jira issue key
 * with a parent and child TFS work item id under one sync profile. Up builds the table with an
 * identity key, a named foreign key to SyncProfiles and three named indexes. Down undoes this in
 * reverse, removing the foreign key and the indexes before the table itself.
 */
namespace synchronizer.Db.Firebird.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class Add_Known_Hierarchy_Links_Table : DbMigration
    {
        public override void Up()
        {
            // Cascade delete removes a profile's links along with the SyncProfiles row, and the
            // indexes serve lookups by child Jira key, child TFS id and profile.
            CreateTable(
                "dbo.KnownHierarchyLinks",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        ParentJiraIssueKey = c.String(nullable: false, maxLength: 256),
                        ChildJiraIssueKey = c.String(nullable: false, maxLength: 256),
                        ParentTfsWorkItemId = c.Int(nullable: false),
                        ChildTfsWorkItemId = c.Int(nullable: false),
                        SyncProfileGuid = c.Guid(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.SyncProfiles", t => t.SyncProfileGuid, cascadeDelete: true, name: "FK_KnownHierarchyLinks_SyncP")
                .Index(t => t.ChildJiraIssueKey, name: "IX_KnownHierarchyLink_Jira")
                .Index(t => t.ChildTfsWorkItemId, name: "IX_KnownHierarchyLink_Tfs")
                .Index(t => t.SyncProfileGuid, name: "IX_FK_KHL_SyncProfileGuid");
        }
        
        public override void Down()
        {
            DropForeignKey("dbo.KnownHierarchyLinks", "FK_KnownHierarchyLinks_SyncP");
            DropIndex("dbo.KnownHierarchyLinks", "IX_FK_KHL_SyncProfileGuid");
            DropIndex("dbo.KnownHierarchyLinks", "IX_KnownHierarchyLink_Tfs");
            DropIndex("dbo.KnownHierarchyLinks", "IX_KnownHierarchyLink_Jira");
            DropTable("dbo.KnownHierarchyLinks");
        }
    }
}
