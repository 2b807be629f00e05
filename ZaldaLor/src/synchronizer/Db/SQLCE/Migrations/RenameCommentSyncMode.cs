/*
 * Replaces the int column CommentSyncServiceDeskVisibilityMode on dbo.SyncProfiles with a new
 * required int column CommentSyncServiceDeskMode; Down swaps them back the same way.
 */
namespace synchronizer.Db.SQLCE.Migrations
{
    using System.Data.Entity.Migrations;
    
    public partial class RenameCommentSyncMode : DbMigration
    {
        public override void Up()
        {
            // No values are copied from the old column into the new one, so whatever the dropped
            // column held is gone after either direction runs.
            this.AddColumn("dbo.SyncProfiles", "CommentSyncServiceDeskMode", c => c.Int(nullable: false));
            this.DropColumn("dbo.SyncProfiles", "CommentSyncServiceDeskVisibilityMode");
        }
        
        public override void Down()
        {
            this.AddColumn("dbo.SyncProfiles", "CommentSyncServiceDeskVisibilityMode", c => c.Int(nullable: false));
            this.DropColumn("dbo.SyncProfiles", "CommentSyncServiceDeskMode");
        }
    }
}
