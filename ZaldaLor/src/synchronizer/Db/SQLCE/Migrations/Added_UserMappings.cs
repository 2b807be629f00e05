/*
 * Stores user mappings in two tables: a configuration table, and a table of individual mappings
 * that each belong to one configuration. Up also links sync profiles to a configuration through a
 * nullable column, and Down undoes these steps in reverse dependency order.
 */
using System.Data.Entity.Migrations;

namespace synchronizer.Db.SQLCE.Migrations
{
    public sealed partial class Added_UserMappings : DbMigration
    {
        public override void Up()
        {
            // Source and both InitialSource columns are required; the attachment, comment and
            // cleaning columns may stay null.
            CreateTable(
                "dbo.UserMappingsConfigs",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Source = c.String(nullable: false, maxLength: 500),
                        InitialSourceFrom = c.String(nullable: false, maxLength: 2000),
                        InitialSourceTo = c.String(nullable: false, maxLength: 2000),
                        AttachmentsSourceFrom = c.String(maxLength: 200),
                        CommentsSourceFrom = c.String(maxLength: 500),
                        CleaningFrom = c.String(maxLength: 500),
                        CleaningTo = c.String(maxLength: 500),
                    })
                .PrimaryKey(t => t.Id);
            
            // Deleting a configuration also deletes its mappings; Down later drops this key and
            // index by the names given here.
            CreateTable(
                "dbo.UserMappings",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        TfsDisplayName = c.String(maxLength: 200),
                        TfsUniqueName = c.String(maxLength: 500),
                        TfsEmail = c.String(maxLength: 500),
                        JiraName = c.String(maxLength: 500),
                        UserMappingsConfiguration_Id = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.UserMappingsConfigs", t => t.UserMappingsConfiguration_Id, cascadeDelete: true, name: "FK_UsrMap_UsrMapCfgsId")
                .Index(t => t.UserMappingsConfiguration_Id, name: "IX_UsrMap_UsrMapCfgsId");
            
            // The column is nullable, so existing profiles stay valid with no configuration; this
            // foreign key, unlike the mappings one, sets no cascade delete.
            AddColumn("dbo.SyncProfiles", "UserMappingsConfiguration_Id", c => c.Int());
            CreateIndex("dbo.SyncProfiles", "UserMappingsConfiguration_Id", name: "IX_SyncProfile_UsrMapCfgsId");
            AddForeignKey("dbo.SyncProfiles", "UserMappingsConfiguration_Id", "dbo.UserMappingsConfigs", "Id", name: "FK_SyncProfile_UsrMapCfgsId");
        }
        
        public override void Down()
        {
            // Both foreign keys go first, so that the tables and column they reference can be
            // dropped afterwards.
            DropForeignKey("dbo.UserMappings", "FK_UsrMap_UsrMapCfgsId");
            DropForeignKey("dbo.SyncProfiles", "FK_SyncProfile_UsrMapCfgsId");
            DropIndex("dbo.UserMappings", "IX_UsrMap_UsrMapCfgsId");
            DropIndex("dbo.SyncProfiles", "IX_SyncProfile_UsrMapCfgsId");
            DropColumn("dbo.SyncProfiles", "UserMappingsConfiguration_Id");
            // UserMappings is dropped before UserMappingsConfigs because its rows refer to
            // configurations.
            DropTable("dbo.UserMappings");
            DropTable("dbo.UserMappingsConfigs");
        }
    }
}
