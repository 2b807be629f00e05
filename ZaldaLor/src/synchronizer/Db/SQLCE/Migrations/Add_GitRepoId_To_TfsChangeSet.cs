/*
 * Adds a nullable GitRepoId text column to TfsChangeSets on Up and drops it on Down.
 */
namespace synchronizer.Db.SQLCE.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class Add_GitRepoId_To_TfsChangeSet : DbMigration
    {
        public override void Up()
        {
            // Length is 4000, and rows already present keep null.
            AddColumn("dbo.TfsChangeSets", "GitRepoId", c => c.String(maxLength: 4000));
        }
        
        public override void Down()
        {
            DropColumn("dbo.TfsChangeSets", "GitRepoId");
        }
    }
}
