/*
 * Creates QueryFilters, whose Guid Id is both the primary key and the foreign key to SyncProfiles,
 * so a profile has at most one filter row, and that row goes when the profile is deleted.
 */
namespace synchronizer.Db.Firebird.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class Add_Query_Filters : DbMigration
    {
        public override void Up()
        {
            CreateTable(
                "dbo.QueryFilters",
                c => new
                    {
                        Id = c.Guid(nullable: false),
                        IsActive = c.Boolean(nullable: false),
                        JiraQuery = c.String(maxLength: 4000),
                        IsTfsWiql = c.Boolean(nullable: false),
                        TfsIdsToQuery = c.String(maxLength: 4000),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.SyncProfiles", t => t.Id, cascadeDelete: true)
                .Index(t => t.Id);
            
        }
        
        public override void Down()
        {
            // The foreign key and the index are removed before the table that holds them.
            DropForeignKey("dbo.QueryFilters", "Id", "dbo.SyncProfiles");
            DropIndex("dbo.QueryFilters", new[] { "Id" });
            DropTable("dbo.QueryFilters");
        }
    }
}
