/*
 * Adds two nullable version strings of at most 40 characters each to every sync profile. It also
 * adds a non-nullable UTC time of the last versions check, and Down removes all three in reverse
 * order.
 */
namespace synchronizer.Db.Firebird.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class JiraAndTfsVersions : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.SyncProfiles", "JiraVersion", c => c.String(maxLength: 40));
            AddColumn("dbo.SyncProfiles", "TfsVersion", c => c.String(maxLength: 40));
            // Unlike the two string columns, this one is not nullable, and no default value is
            // given for it.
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
