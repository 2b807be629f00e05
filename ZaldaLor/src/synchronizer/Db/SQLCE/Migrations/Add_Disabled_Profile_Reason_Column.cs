/*
 * Adds a nullable DisabledReason text column to SyncProfiles on Up and drops it on Down.
 */
namespace synchronizer.Db.SQLCE.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class Add_Disabled_Profile_Reason_Column : DbMigration
    {
        public override void Up()
        {
            // Holds at most 500 characters, and rows already present get null.
            AddColumn("dbo.SyncProfiles", "DisabledReason", c => c.String(maxLength: 500));
        }
        
        public override void Down()
        {
            DropColumn("dbo.SyncProfiles", "DisabledReason");
        }
    }
}
