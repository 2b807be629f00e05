/*
 * Adds the integer CommentSyncServiceDeskVisibilityMode column to SyncProfiles on Up and removes
 * it on Down.
 */
namespace synchronizer.Db.SQLCE.Migrations
{
    using System.Data.Entity.Migrations;
    
    public partial class AddServiceDeskCommentSyncMode : DbMigration
    {
        public override void Up()
        {
            // Declared non-nullable, with no explicit default value.
            AddColumn("dbo.SyncProfiles", "CommentSyncServiceDeskVisibilityMode", c => c.Int(nullable: false));
        }
        
        public override void Down()
        {
            DropColumn("dbo.SyncProfiles", "CommentSyncServiceDeskVisibilityMode");
        }
    }
}
