namespace synchronizer.Db.Firebird.Migrations
{
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.4.4")]
    public sealed class AddServiceDeskSyncMode : DbMigration, IMigrationMetadata
    {
        public override void Up()
        {
            AddColumn("dbo.SyncProfiles", "CommentSyncServiceDeskMode", c => c.Int(nullable: false));
        }
        
        public override void Down()
        {
            DropColumn("dbo.SyncProfiles", "CommentSyncServiceDeskMode");
        }

        string IMigrationMetadata.Id
        {
            get { return "202101080925210_AddServiceDeskSyncMode";  }
        }
        
        string IMigrationMetadata.Source
        {
            get { return null; }
        }
        
        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }
        
        private readonly ResourceManager Resources = new ResourceManager(typeof(AddServiceDeskSyncMode));
    }
}
