namespace synchronizer.Db.SQLCE.Migrations
{
    using System;
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.0.0-20911")]
    public sealed class Update_To_EntityFramework6 : DbMigration, IMigrationMetadata
    {
        public override void Up()
        {
            AddColumn("dbo.SynchronizationErrors", "ForceSynchronization", c => c.Boolean());
            AddColumn("dbo.SynchronizationErrors", "IssueUrl", c => c.String(maxLength: 4000));
            AddColumn("dbo.SynchronizationErrors", "WorkItemUrl", c => c.String(maxLength: 4000));
            AddColumn("dbo.SynchronizationErrors", "Discriminator", c => c.String(nullable: false, maxLength: 128));
        }
        
        public override void Down()
        {
            DropColumn("dbo.SynchronizationErrors", "Discriminator");
            DropColumn("dbo.SynchronizationErrors", "WorkItemUrl");
            DropColumn("dbo.SynchronizationErrors", "IssueUrl");
            DropColumn("dbo.SynchronizationErrors", "ForceSynchronization");
        }

        string IMigrationMetadata.Id
        {
            get { return "201605041101034_Update_To_EntityFramework6"; }
        }
        
        string IMigrationMetadata.Source
        {
            get { return null; }
        }
        
        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }
        
        private readonly ResourceManager Resources = new ResourceManager(typeof(Update_To_EntityFramework6));
    }
}
