/*
 * Replaces the two boolean initial-sync-in-progress flags on SyncProfiles with one integer
 * InitialSyncDirection column, and Down restores the flags.
 */
using System.Data.Entity.Migrations;

namespace synchronizer.Db.SQLCE.Migrations
{
    public sealed partial class Replace_Init_Sync_Direction_Flags_With_Enum : DbMigration
    {
        public override void Up()
        {
            // No values are copied from the old flags before they are dropped, and Down does not
            // rebuild them from the direction.
            AddColumn("dbo.SyncProfiles", "InitialSyncDirection", c => c.Int(nullable: false));
            DropColumn("dbo.SyncProfiles", "IsInitialSyncJiraToTfsInProgress");
            DropColumn("dbo.SyncProfiles", "IsInitialSyncTfsToJiraInProgress");
        }
        
        public override void Down()
        {
            AddColumn("dbo.SyncProfiles", "IsInitialSyncTfsToJiraInProgress", c => c.Boolean(nullable: false));
            AddColumn("dbo.SyncProfiles", "IsInitialSyncJiraToTfsInProgress", c => c.Boolean(nullable: false));
            DropColumn("dbo.SyncProfiles", "InitialSyncDirection");
        }
    }
}
