/*
 * Creates the dbo.RepositoryProjects table on upgrade and drops it, together with all its rows, on
 * downgrade.
 */
namespace synchronizer.Db.SQLCE.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class Add_Repository_Project_Table : DbMigration
    {
        public override void Up()
        {
            // Id is a database-generated identity key and the primary key; RepositoryGuid allows
            // up to 50 characters and ProjectCollectionUri up to 4000, and both accept null
            // because neither sets nullable: false.
            this.CreateTable(
                "dbo.RepositoryProjects",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        RepositoryGuid = c.String(maxLength: 50),
                        ProjectCollectionUri = c.String(maxLength: 4000),
                    })
                .PrimaryKey(t => t.Id);
            
        }
        
        public override void Down()
        {
            this.DropTable("dbo.RepositoryProjects");
        }
    }
}
