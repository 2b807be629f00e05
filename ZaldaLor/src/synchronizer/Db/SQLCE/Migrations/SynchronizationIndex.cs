namespace synchronizer.Db.SQLCE.Migrations
{
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed class SynchronizationIndex : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(SynchronizationIndex));
        
        string IMigrationMetadata.Id
        {
            get { return "201805301122164_SynchronizationIndex"; }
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
            CreateIndex("dbo.Synchronizations", new[] { "IssueKey", "WorkItemId"}, name: "IX_Issue_WorkItem_Sync");
        }
        
        public override void Down()
        {
            DropIndex("dbo.Synchronizations", "IX_Issue_WorkItem_Sync");
        }
    }
}
