namespace synchronizer.Db.SQLCE.Migrations
{
    using System;
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed class HierarchyJiraLinkIsInverted : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(HierarchyJiraLinkIsInverted));
        
        string IMigrationMetadata.Id
        {
            get { return "201807241208144_HierarchyJiraLinkIsInverted"; }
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
            AddColumn("dbo.SyncProfiles", "HierarchyJiraLinkIsInverted", c => c.Boolean(nullable: false));
        }
        
        public override void Down()
        {
            DropColumn("dbo.SyncProfiles", "HierarchyJiraLinkIsInverted");
        }
    }
}
