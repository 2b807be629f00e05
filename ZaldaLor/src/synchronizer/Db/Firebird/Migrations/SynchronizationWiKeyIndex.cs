/*
 * Adds a named composite index to the synchronization table, and Down drops it by that name.
 */
namespace synchronizer.Db.Firebird.Migrations
{
    using System.Data.Entity.Migrations;
    
    public partial class SynchronizationWiKeyIndex : DbMigration
    {
        public override void Up()
        {
            // Passing false makes the index non-unique, so duplicate IssueKey and WorkItemId pairs
            // stay allowed.
            CreateIndex("dbo.Synchronizations", new string[]{"IssueKey", "WorkItemId"}, false, "IX_Issue_WorkItem_Sync");
        }
        
        public override void Down()
        {
            DropIndex("dbo.Synchronizations", "IX_Issue_WorkItem_Sync");
        }
    }
}
