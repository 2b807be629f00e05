/*
 * Adds three nullable text columns of up to 800 characters for ciphered passwords: one on
 * repository rows and two on sync-profile rows. Down drops the same columns again.
 */
namespace synchronizer.Db.Firebird.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class Ciphered_passwords : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.TfsRepositories", "CipheredPassword", c => c.String(maxLength: 800));
            AddColumn("dbo.SyncProfiles", "CipheredTfsPassword", c => c.String(maxLength: 800));
            AddColumn("dbo.SyncProfiles", "CipheredJiraPassword", c => c.String(maxLength: 800));
        }
        
        public override void Down()
        {
            // Drops the columns in the reverse order of Up, so the last column added is removed
            // first.
            DropColumn("dbo.SyncProfiles", "CipheredJiraPassword");
            DropColumn("dbo.SyncProfiles", "CipheredTfsPassword");
            DropColumn("dbo.TfsRepositories", "CipheredPassword");
        }
    }
}
