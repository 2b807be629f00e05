/*
 * Adds one non-nullable boolean column to the sync-profile table, and Down removes it.
 */
namespace synchronizer.Db.Firebird.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class HierarchyJiraLinkIsInverted : DbMigration
    {
        public override void Up()
        {
            // Unlike the hierarchy flags added with Hierarchy_simple_configuration, this flag is
            // given no defaultValue.
            AddColumn("dbo.SyncProfiles", "HierarchyJiraLinkIsInverted", c => c.Boolean(nullable: false));
        }
        
        public override void Down()
        {
            DropColumn("dbo.SyncProfiles", "HierarchyJiraLinkIsInverted");
        }
    }
}
