/*
 * Adds user-mapping storage to the schema. Up creates a UserMappingsConfigs table and a
 * UserMappings table whose rows each belong to one config. It then gives SyncProfiles an optional
 * link to a config. Down undoes these steps in reverse dependency order.
 */
namespace synchronizer.Db.Firebird.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public sealed partial class Added_UserMappings : DbMigration
    {
        public override void Up()
        {
            // Name, Code and InitExp are required; the other expression and template columns may
            // be null and have shorter length limits.
            CreateTable(
                "dbo.UserMappingsConfigs",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Name = c.String(nullable: false, maxLength: 500),
                        Code = c.String(nullable: false, maxLength: 2000),
                        InitExp = c.String(nullable: false, maxLength: 2000),
                        IsValExp = c.String(maxLength: 200),
                        DispTmpl = c.String(maxLength: 500),
                        LoginExp = c.String(maxLength: 500),
                        ValDispTmpl = c.String(maxLength: 500),
                    })
                .PrimaryKey(t => t.Id);
            
            // The cascade delete means that deleting a config row also deletes all of its mapping
            // rows. The constraint and index get explicit short names, which Down relies on.
            CreateTable(
                "dbo.UserMappings",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        MappingType = c.String(maxLength: 200),
                        Src = c.String(maxLength: 500),
                        Tgt = c.String(maxLength: 500),
                        Name = c.String(maxLength: 500),
                        UserMappingsConfiguration_Id = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.UserMappingsConfigs", t => t.UserMappingsConfiguration_Id, cascadeDelete: true, name: "FK_UsrMap_UsrMapCfgsId")
                .Index(t => t.UserMappingsConfiguration_Id, name: "IX_UsrMap_UsrMapCfgsId");
            
            // The column is nullable, so existing SyncProfiles rows get null and need no config.
            // Its foreign key sets no cascade, unlike the one on UserMappings.
            AddColumn("dbo.SyncProfiles", "UserMappingsConfiguration_Id", c => c.Int());
            CreateIndex("dbo.SyncProfiles", "UserMappingsConfiguration_Id", name: "IX_SyncProfile_UsrMapCfgsId");
            AddForeignKey("dbo.SyncProfiles", "UserMappingsConfiguration_Id", "dbo.UserMappingsConfigs", "Id", name: "FK_SyncProfile_UsrMapCfgsId");
        }
        
        public override void Down()
        {
            // Foreign keys are dropped first, by the names given in Up, so that the indexes,
            // column and tables they depend on can then be removed.
            DropForeignKey("dbo.UserMappings", "FK_UsrMap_UsrMapCfgsId");
            DropForeignKey("dbo.SyncProfiles", "FK_SyncProfile_UsrMapCfgsId");
            DropIndex("dbo.UserMappings", "IX_UsrMap_UsrMapCfgsId");
            DropIndex("dbo.SyncProfiles", "IX_SyncProfile_UsrMapCfgsId");
            DropColumn("dbo.SyncProfiles", "UserMappingsConfiguration_Id");
            // UserMappings is dropped before UserMappingsConfigs because its rows reference that
            // table.
            DropTable("dbo.UserMappings");
            DropTable("dbo.UserMappingsConfigs");
        }
    }
}
