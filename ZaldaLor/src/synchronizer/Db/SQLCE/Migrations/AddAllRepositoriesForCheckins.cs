/*
 * Adds a required AllRepositories flag to TfsRepositories on Up and drops it on Down.
 */
namespace synchronizer.Db.SQLCE.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class AddAllRepositoriesForCheckins : DbMigration
    {
        public override void Up()
        {
            // The default of false fills the column for rows that already exist.
            AddColumn("dbo.TfsRepositories", "AllRepositories", c => c.Boolean(nullable: false, defaultValue: false));
        }
        
        public override void Down()
        {
            DropColumn("dbo.TfsRepositories", "AllRepositories");
        }
    }
}
