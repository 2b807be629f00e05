/*
 * Adds a nullable RepoId string column of up to 50 characters to GitCommitIndexItems; Down drops
 * the column along with any stored values.
 */
namespace synchronizer.Db.Firebird.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class Introduce_RepoId_column_in_GitCommitIndexItem : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.GitCommitIndexItems", "RepoId", c => c.String(maxLength: 50));
        }
        
        public override void Down()
        {
            DropColumn("dbo.GitCommitIndexItems", "RepoId");
        }
    }
}
