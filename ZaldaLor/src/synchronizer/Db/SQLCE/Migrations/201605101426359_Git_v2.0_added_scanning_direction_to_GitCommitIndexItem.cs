namespace synchronizer.Db.SQLCE.Migrations
{
    using System;
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.0.0-20911")]
    public sealed class Git_v20_added_scanning_direction_to_GitCommitIndexItem : DbMigration, IMigrationMetadata
    {
        public override void Up()
        {
            AddColumn("dbo.GitCommitIndexItems", "UpwardScanning", c => c.Boolean(nullable: false));
        }
        
        public override void Down()
        {
            DropColumn("dbo.GitCommitIndexItems", "UpwardScanning");
        }

        string IMigrationMetadata.Id
        {
            get { return "201605101426359_Git_v2.0_added_scanning_direction_to_GitCommitIndexItem"; }
        }
        
        string IMigrationMetadata.Source
        {
            get { return null; }
        }
        
        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }
        
        private readonly ResourceManager Resources = new ResourceManager(typeof(Git_v20_added_scanning_direction_to_GitCommitIndexItem));
    }
}
