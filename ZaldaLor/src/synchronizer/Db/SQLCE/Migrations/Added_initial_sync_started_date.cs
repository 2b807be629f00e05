namespace synchronizer.Db.SQLCE.Migrations
{
    using System;
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.0.0-20911")]
    public sealed class Added_initial_sync_started_date : DbMigration, IMigrationMetadata
    {
        public override void Up()
        {
            AddColumn("dbo.SyncProfiles", "InitialSyncStartedTime", c => c.DateTime(nullable: false));
        }
        
        public override void Down()
        {
            DropColumn("dbo.SyncProfiles", "InitialSyncStartedTime");
        }

        string IMigrationMetadata.Id
        {
            get { return "201608301525109_Added_initial_sync_started_date"; }
        }
        
        string IMigrationMetadata.Source
        {
            get { return null; }
        }
        
        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }
        
        private readonly ResourceManager Resources = new ResourceManager(typeof(Added_initial_sync_started_date));
    }
}
