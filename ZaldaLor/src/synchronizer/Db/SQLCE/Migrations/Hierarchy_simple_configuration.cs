namespace synchronizer.Db.SQLCE.Migrations
{
    using System;
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed class Hierarchy_simple_configuration : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(Hierarchy_simple_configuration));
        
        string IMigrationMetadata.Id
        {
            get { return "201805250900311_Hierarchy_simple_configuration"; }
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
            AddColumn("dbo.SyncProfiles", "HierarchySyncIsOn", c => c.Boolean(nullable: false, defaultValue: false));
            AddColumn("dbo.SyncProfiles", "HierarchyUseEpicLinks", c => c.Boolean(nullable: false, defaultValue: true));
            AddColumn("dbo.SyncProfiles", "HierarchyJiraLinkType", c => c.Int(nullable: false));
        }
        
        public override void Down()
        {
            DropColumn("dbo.SyncProfiles", "HierarchyJiraLinkType");
            DropColumn("dbo.SyncProfiles", "HierarchyUseEpicLinks");
            DropColumn("dbo.SyncProfiles", "HierarchySyncIsOn");
        }
    }
}
