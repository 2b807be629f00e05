/*
 * Adds a non-nullable integer mode column to the sync-profile table with no explicit default, and
 * Down drops it.
 */
namespace synchronizer.Db.Firebird.Migrations
{
    using System.Data.Entity.Migrations;
    
    public partial class RemoteLinksMappingMode : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.SyncProfiles", "RemoteLinksMappingMode", c => c.Int(nullable: false));
        }
        
        public override void Down()
        {
            DropColumn("dbo.SyncProfiles", "RemoteLinksMappingMode");
        }
    }
}
