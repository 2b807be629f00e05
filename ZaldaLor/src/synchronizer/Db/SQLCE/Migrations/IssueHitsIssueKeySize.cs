namespace synchronizer.Db.SQLCE.Migrations
{
    using System;
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed class IssueHitsIssueKeySize : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(IssueHitsIssueKeySize));
        
        string IMigrationMetadata.Id
        {
            get { return "201709141028529_IssueHitsIssueKeySize"; }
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
            DropIndex("dbo.IssueHits", "IX_IssueKey_Repo");
            AlterColumn("dbo.IssueHits", "IssueKey", c => c.String(nullable: false, maxLength: 255));
            CreateIndex("dbo.IssueHits", new[] { "IssueKey", "RepositoryGuid" }, false, "IX_IssueKey_Repo");
        }
        
        public override void Down()
        {
            DropIndex("dbo.IssueHits", "IX_IssueKey_Repo");
            AlterColumn("dbo.IssueHits", "IssueKey", c => c.String(nullable: false, maxLength: 4000));
            CreateIndex("dbo.IssueHits", new[] { "IssueKey", "RepositoryGuid" }, false, "IX_IssueKey_Repo");
        }
    }
}
