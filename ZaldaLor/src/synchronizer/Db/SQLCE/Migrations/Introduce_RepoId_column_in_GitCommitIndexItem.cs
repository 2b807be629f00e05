/*
 * Adds a nullable RepoId string column of up to 50 characters to dbo.GitCommitIndexItems;
 * downgrading drops the column and whatever values it held.
 */
namespace synchronizer.Db.SQLCE.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class Introduce_RepoId_column_in_GitCommitIndexItem : DbMigration
    {
        public override void Up()
        {
            this.AddColumn("dbo.GitCommitIndexItems", "RepoId", c => c.String(maxLength: 50));
        }
        
        public override void Down()
        {
            this.DropColumn("dbo.GitCommitIndexItems", "RepoId");
        }
    }
}
