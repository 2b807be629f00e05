/*
 * Entity Framework migration that adds a nullable TfsProject text column of up to 500 characters
 * to TfsRepositories; Down drops it, losing any values stored there.
 */
namespace synchronizer.Db.Firebird.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class TfsRepositoryProjectName : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.TfsRepositories", "TfsProject", c => c.String(maxLength: 500));
        }
        
        public override void Down()
        {
            DropColumn("dbo.TfsRepositories", "TfsProject");
        }
    }
}
