/*
 * Schema migration for the KnownHierarchyLinks table, where each row pairs a child and parent Jira
 * issue key with a child and parent TFS work item id under one sync profile. Up creates the table
 * and its indexes. Down removes them in reverse order: the foreign key first, then the indexes by
 * the names Up gave them, then the table.
 */
using System;
using System.Data.Entity.Migrations;

namespace ZaldaLor.Synchronizer.Db.SQLExpress.Migrations
{
    public partial class Add_Known_Hierarchy_Links_Table : DbMigration
    {
        #region Interface Implementations
        public override void Down()
        {
            DropForeignKey("dbo.KnownHierarchyLinks", "SyncProfileGuid", "dbo.SyncProfiles");

            DropIndex("dbo.KnownHierarchyLinks", "IX_FK_KHL_SyncProfileGuid");
            DropIndex("dbo.KnownHierarchyLinks", "IX_KnownHierarchyLink_Tfs");
            DropIndex("dbo.KnownHierarchyLinks", "IX_KnownHierarchyLink_Jira");

            DropTable("dbo.KnownHierarchyLinks");
        }

        public override void Up()
        {
            // Deleting a sync profile cascades to its links; the child key and child id indexes
            // are non-unique, so one child may appear in several rows.
            CreateTable(
                "dbo.KnownHierarchyLinks",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        ChildJiraIssueKey = c.String(nullable: false, maxLength: 256),
                        ParentJiraIssueKey = c.String(nullable: false, maxLength: 256),
                        ChildTfsWorkItemId = c.Int(nullable: false),
                        ParentTfsWorkItemId = c.Int(nullable: false),
                        SyncProfileGuid = c.Guid(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.SyncProfiles", t => t.SyncProfileGuid, cascadeDelete: true)
                .Index(t => t.ChildJiraIssueKey, name: "IX_KnownHierarchyLink_Jira", unique: false)
                .Index(t => t.ChildTfsWorkItemId, name: "IX_KnownHierarchyLink_Tfs", unique: false)
                .Index(t => t.SyncProfileGuid, name: "IX_FK_KHL_SyncProfileGuid");
        }
        #endregion
    }
}
