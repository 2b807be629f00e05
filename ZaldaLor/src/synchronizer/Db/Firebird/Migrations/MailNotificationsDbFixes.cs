namespace synchronizer.Db.Firebird.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed class MailNotificationsDbFixes : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(MailNotificationsDbFixes));
        
        public override void Up()
        {
            AddColumn("dbo.LoggingEventEntities", "GroupingString", c => c.String(maxLength: 800));
            AddColumn("dbo.SmtpConfigurations", "TimeoutInSeconds", c => c.Int(nullable: false));
            DropColumn("dbo.LoggingEventEntities", "SourceFileAndLine");
            DropColumn("dbo.SmtpConfigurations", "Timeout");
        }
        
        public override void Down()
        {
            AddColumn("dbo.SmtpConfigurations", "Timeout", c => c.Int(nullable: false));
            AddColumn("dbo.LoggingEventEntities", "SourceFileAndLine", c => c.String(maxLength: 800));
            DropColumn("dbo.SmtpConfigurations", "TimeoutInSeconds");
            DropColumn("dbo.LoggingEventEntities", "GroupingString");
        }
        
        string IMigrationMetadata.Id
        {
            get { return "201811131700430_MailNotificationsDbFixes"; }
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
