namespace synchronizer.Db.Firebird.Migrations
{
    using System;
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.4.4")]
    public sealed class AddedChangeDateToApplicationSettings : DbMigration, IMigrationMetadata
    {
        public override void Up()
        {
            AddColumn("dbo.ApplicationSettings", "ChangedDate", c => c.DateTime(nullable: false));
        }
        
        public override void Down()
        {
            DropColumn("dbo.ApplicationSettings", "ChangedDate");
        }

        string IMigrationMetadata.Id
        {
            get { return "202206080657126_AddedChangeDateToApplicationSettings";  }
        }
        
        string IMigrationMetadata.Source
        {
            get { return null; }
        }
        
        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }
        
        private readonly ResourceManager Resources = new ResourceManager(typeof(AddedChangeDateToApplicationSettings));
    }
}
