namespace synchronizer.Db.Firebird.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed class ToEmailAddress_column_in_SmtpConfiguration : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(ToEmailAddress_column_in_SmtpConfiguration));
        
        public override void Up()
        {
            AddColumn("dbo.SmtpConfigurations", "ToEmailAddress", c => c.String(nullable: false, maxLength: 250));
            AddColumn("dbo.SmtpConfigurations", "IsEnabled", c => c.Boolean(nullable: false));
        }
        
        public override void Down()
        {
            DropColumn("dbo.SmtpConfigurations", "IsEnabled");
            DropColumn("dbo.SmtpConfigurations", "ToEmailAddress");
        }
        
        string IMigrationMetadata.Id
        {
            get { return "201810190929550_ToEmailAddress_column_in_SmtpConfiguration"; }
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
