/*
 * Adds a non-null integer JiraProjectType column to SyncProfiles, with 0 for existing rows;
 * reverting the migration drops the column.
 */
using System.Data.Entity.Migrations;

namespace synchronizer.Db.SQLCE.Migrations
{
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
