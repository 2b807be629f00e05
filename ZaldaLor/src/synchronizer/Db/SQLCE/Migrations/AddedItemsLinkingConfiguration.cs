// vim: tabstop=2:softtabstop=2:shiftwidth=2:expandtab
namespace synchronizer.Db.SQLCE.Migrations
{
  using System;
  using System.CodeDom.Compiler;
  using System.Data.Entity.Migrations;
  
  [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
  public sealed class AddedItemsLinkingConfiguration : DbMigration, System.Data.Entity.Migrations.Infrastructure.IMigrationMetadata
  {
    private readonly global::System.Resources.ResourceManager Resources = new global::System.Resources.ResourceManager(typeof(AddedItemsLinkingConfiguration));
    
    string System.Data.Entity.Migrations.Infrastructure.IMigrationMetadata.Id
    {
      get { return "201801241000336_AddedItemsLinkingConfiguration"; }
    }
    
    string System.Data.Entity.Migrations.Infrastructure.IMigrationMetadata.Source
    {
      get { return null; }
    }
    
    string System.Data.Entity.Migrations.Infrastructure.IMigrationMetadata.Target
    {
      get { return Resources.GetString("Target"); }
    }
    
    public override void Up()
    {
      CreateTable(
          "dbo.ItemsLinkingConfigs",
          c => new
          {
            Id = c.Int(nullable: false, identity: true),
            SyncProfile_Guid = c.Guid(nullable: false),
          })
          .PrimaryKey(t => t.Id)
          .ForeignKey("dbo.SyncProfiles", t => t.SyncProfile_Guid, cascadeDelete: true)
          .Index(t => t.SyncProfile_Guid);
      
      CreateTable(
          "dbo.ItemsLinkTypesMappings",
          c => new
          {
            Id = c.Int(nullable: false, identity: true),
            LinkTypeId = c.Int(nullable: false),
            LinkComment = c.String(maxLength: 200),
            LinkDestinationIsLocal = c.Boolean(nullable: false),
            ItemsLinkingConfig_Id = c.Int(nullable: false),
          })
          .PrimaryKey(t => t.Id)
          .ForeignKey("dbo.ItemsLinkingConfigs", t => t.ItemsLinkingConfig_Id, cascadeDelete: true)
          .Index(t => t.ItemsLinkingConfig_Id);
      
    }
    
    public override void Down()
    {
      DropForeignKey("dbo.ItemsLinkingConfigs", "SyncProfile_Guid", "dbo.SyncProfiles");
      DropForeignKey("dbo.ItemsLinkTypesMappings", "ItemsLinkingConfig_Id", "dbo.ItemsLinkingConfigs");
      DropIndex("dbo.ItemsLinkTypesMappings", new[] { "ItemsLinkingConfig_Id" });
      DropIndex("dbo.ItemsLinkingConfigs", new[] { "SyncProfile_Guid" });
      DropTable("dbo.ItemsLinkTypesMappings");
      DropTable("dbo.ItemsLinkingConfigs");
    }
  }
}
