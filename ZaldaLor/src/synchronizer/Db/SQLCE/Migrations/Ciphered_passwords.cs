namespace synchronizer.Db.SQLCE.Migrations
{
    using System;
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed class Ciphered_passwords : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(Ciphered_passwords));
        
        string IMigrationMetadata.Id
        {
            get { return "201805221203417_Ciphered_passwords"; }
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
            AddColumn("dbo.TfsRepositories", "CipheredPassword", c => c.String(maxLength: 800));
            AddColumn("dbo.SyncProfiles", "CipheredTfsPassword", c => c.String(maxLength: 800));
            AddColumn("dbo.SyncProfiles", "CipheredJiraPassword", c => c.String(maxLength: 800));
        }
        
        public override void Down()
        {
            DropColumn("dbo.SyncProfiles", "CipheredJiraPassword");
            DropColumn("dbo.SyncProfiles", "CipheredTfsPassword");
            DropColumn("dbo.TfsRepositories", "CipheredPassword");
        }
    }
}
