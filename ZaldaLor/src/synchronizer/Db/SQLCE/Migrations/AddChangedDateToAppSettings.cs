/*
 * Adds a required DateTime column ChangedDate to dbo.ApplicationSettings on upgrade; downgrading
 * drops the column and every value stored in it.
 */
namespace synchronizer.Db.SQLCE.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class AddChangedDateToAppSettings : DbMigration
    {
        public override void Up()
        {
            this.AddColumn("dbo.ApplicationSettings", "ChangedDate", c => c.DateTime(nullable: false));
        }
        
        public override void Down()
        {
            this.DropColumn("dbo.ApplicationSettings", "ChangedDate");
        }
    }
}
