using System.CodeDom.Compiler;
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Infrastructure;
using System.Resources;

namespace ZaldaLor.Synchronizer.Db.SQLExpress.Migrations
{
    [GeneratedCode("EntityFramework.Migrations", "6.4.4")]
    public sealed class Add_GitRepoId_To_TfsChangeSet : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(Add_GitRepoId_To_TfsChangeSet));

        string IMigrationMetadata.Id => "202305091127518_Add_GitRepoId_To_TfsChangeSet";

        string IMigrationMetadata.Source => null;

        string IMigrationMetadata.Target => Resources.GetString("Target");

        public override void Up()
        {
            AddColumn("dbo.TfsChangeSets", "GitRepoId", c => c.String());
        }

        public override void Down()
        {
            DropColumn("dbo.TfsChangeSets", "GitRepoId");
        }
    }
}
