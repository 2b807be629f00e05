/*
 * Adds a nullable GitRepoId string column of up to 4000 characters to TfsChangeSets as an Entity
 * Framework migration; Down drops it with its values.
 */
namespace synchronizer.Db.Firebird.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class Add_GitRepoId_To_TfsChangeSet : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.TfsChangeSets", "GitRepoId", c => c.String(maxLength: 4000));
        }
        
        public override void Down()
        {
            DropColumn("dbo.TfsChangeSets", "GitRepoId");
        }
    }
}
