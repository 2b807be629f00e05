/*
 * Adds an integer JiraProjectType column to SyncProfiles with default 0, so existing rows get 0;
 * Down drops the column again.
 */
namespace synchronizer.Db.Firebird.Migrations
{
    using System.Data.Entity.Migrations;
    
    public sealed partial class Added_JiraProjectType : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.SyncProfiles", "JiraProjectType", c => c.Int(nullable: false, defaultValue: 0));
        }
        
        public override void Down()
        {
            DropColumn("dbo.SyncProfiles", "JiraProjectType");
        }
    }
}
