/*
 * Adds three non-nullable hierarchy settings to the sync-profile table: two boolean flags and an
 * integer link type. Down drops them in the reverse order.
 */
namespace synchronizer.Db.Firebird.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class Hierarchy_simple_configuration : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.SyncProfiles", "HierarchySyncIsOn", c => c.Boolean(nullable: false, defaultValue: false));
            // This flag defaults to true while HierarchySyncIsOn defaults to false. Existing
            // profiles therefore start with epic links on but hierarchy sync off.
            AddColumn("dbo.SyncProfiles", "HierarchyUseEpicLinks", c => c.Boolean(nullable: false, defaultValue: true));
            AddColumn("dbo.SyncProfiles", "HierarchyJiraLinkType", c => c.Int(nullable: false));
        }
        
        public override void Down()
        {
            DropColumn("dbo.SyncProfiles", "HierarchyJiraLinkType");
            DropColumn("dbo.SyncProfiles", "HierarchyUseEpicLinks");
            DropColumn("dbo.SyncProfiles", "HierarchySyncIsOn");
        }
    }
}
