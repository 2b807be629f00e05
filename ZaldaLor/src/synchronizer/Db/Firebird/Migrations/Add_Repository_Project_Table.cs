/*
 * Creates the RepositoryProjects table with an identity integer key, a friendly name of up to 50
 * characters and JSON data of up to 4000 characters; Down drops the table.
 */
namespace synchronizer.Db.Firebird.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class Add_Repository_Project_Table : DbMigration
    {
        public override void Up()
        {
            CreateTable(
                "dbo.RepositoryProjects",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        FriendlyName = c.String(maxLength: 50),
                        JsonData = c.String(maxLength: 4000),
                    })
                .PrimaryKey(t => t.Id);
        }
        
        public override void Down()
        {
            DropTable("dbo.RepositoryProjects");
        }
    }
}
