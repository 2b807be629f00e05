namespace synchronizer.Db.Firebird.Migrations
{
    using System;
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.4.4")]
    public sealed class AddAllRepositoriesForCheckins : DbMigration, IMigrationMetadata
    {
        public override void Up()
        {
            AddColumn("dbo.TfsRepositories", "AllRepositories", c => c.Boolean(nullable: false, defaultValue: false));
        }
        
        public override void Down()
        {
            DropColumn("dbo.TfsRepositories", "AllRepositories");
        }

        string IMigrationMetadata.Id
        {
            get { return "202210141327056_AddAllRepositoriesForCheckins";  }
        }
        
        string IMigrationMetadata.Source
        {
            get { return null; }
        }
        
        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }
        
        private readonly ResourceManager Resources = new ResourceManager(typeof(AddAllRepositoriesForCheckins));
    }
}
