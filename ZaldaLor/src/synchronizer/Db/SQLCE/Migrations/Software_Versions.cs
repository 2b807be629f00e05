/*
 * Adds three columns to sync profiles: the Jira and TFS versions and the UTC time of the last
 * version check. Down drops them in reverse order.
 */
namespace synchronizer.Db.SQLCE.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class Software_Versions : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.SyncProfiles", "JiraVersion", c => c.String(maxLength: 40));
            AddColumn("dbo.SyncProfiles", "TfsVersion", c => c.String(maxLength: 40));
            // Unlike the two optional version strings, each capped at 40 characters, the check
            // time is required.
            AddColumn("dbo.SyncProfiles", "LastVersionsCheckTimeUtc", c => c.DateTime(nullable: false));
        }
        
        public override void Down()
        {
            DropColumn("dbo.SyncProfiles", "LastVersionsCheckTimeUtc");
            DropColumn("dbo.SyncProfiles", "TfsVersion");
            DropColumn("dbo.SyncProfiles", "JiraVersion");
        }
    }
}
