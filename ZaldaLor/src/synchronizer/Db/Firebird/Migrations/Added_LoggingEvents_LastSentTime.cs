namespace synchronizer.Db.Firebird.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed class Added_LoggingEvents_LastSentTime : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(Added_LoggingEvents_LastSentTime));
        
        public override void Up()
        {
            AddColumn("dbo.LoggingEventEntities", "LastSentTimeUtc", c => c.DateTime());
        }
        
        public override void Down()
        {
            DropColumn("dbo.LoggingEventEntities", "LastSentTimeUtc");
        }
        
        string IMigrationMetadata.Id
        {
            get { return "201811301356530_Added_LoggingEvents_LastSentTime"; }
        }
        
        string IMigrationMetadata.Source
        {
            get { return null; }
        }
        
        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }
    }
}
