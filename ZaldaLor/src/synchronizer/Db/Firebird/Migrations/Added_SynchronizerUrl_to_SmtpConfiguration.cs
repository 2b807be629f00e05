namespace synchronizer.Db.Firebird.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed class Added_SynchronizerUrl_to_SmtpConfiguration : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(Added_SynchronizerUrl_to_SmtpConfiguration));
        
        public override void Up()
        {
            AddColumn("dbo.SmtpConfigurations", "SynchronizerUrl", c => c.String(maxLength: 2000));
        }
        
        public override void Down()
        {
            DropColumn("dbo.SmtpConfigurations", "SynchronizerUrl");
        }
        
        string IMigrationMetadata.Id
        {
            get { return "201811211613540_Added_SynchronizerUrl_to_SmtpConfiguration"; }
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
