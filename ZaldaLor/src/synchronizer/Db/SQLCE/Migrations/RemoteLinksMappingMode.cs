namespace synchronizer.Db.SQLCE.Migrations
{
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed class RemoteLinksMappingMode : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(RemoteLinksMappingMode));
        
        string IMigrationMetadata.Id
        {
            get { return "201806051408523_RemoteLinksMappingMode"; }
        }
        
        string IMigrationMetadata.Source
        {
            get { return null; }
        }
        
        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }
        
        public override void Up()
        {
            AddColumn("dbo.SyncProfiles", "RemoteLinksMappingMode", c => c.Int(nullable: false));
        }
        
        public override void Down()
        {
            DropColumn("dbo.SyncProfiles", "RemoteLinksMappingMode");
        }
    }
}
