namespace synchronizer.Db.Firebird.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed class Added_smtp_ciphered_password : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(Added_smtp_ciphered_password));
        
        public override void Up()
        {
            AddColumn("dbo.SmtpConfigurations", "CipheredPassword", c => c.String(maxLength: 800));
            DropColumn("dbo.SmtpConfigurations", "Password");
        }
        
        public override void Down()
        {
            AddColumn("dbo.SmtpConfigurations", "Password", c => c.String(nullable: false, maxLength: 500));
            DropColumn("dbo.SmtpConfigurations", "CipheredPassword");
        }
        
        string IMigrationMetadata.Id
        {
            get { return "201810311733305_Added_smtp_ciphered_password"; }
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
