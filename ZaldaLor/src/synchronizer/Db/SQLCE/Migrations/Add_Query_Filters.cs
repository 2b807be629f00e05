/*
 * Creates a QueryFilters table that holds Jira and TFS query texts with their user-in-force flags,
 * and drops it again on Down.
 */
namespace synchronizer.Db.SQLCE.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class Add_Query_Filters : DbMigration
    {
        public override void Up()
        {
            // Id is both the primary key and a foreign key to SyncProfiles. Each profile therefore
            // has at most one filter row, which is keyed by the profile's own Guid and deleted
            // along with it.
            CreateTable(
                "dbo.QueryFilters",
                c => new
                    {
                        Id = c.Guid(nullable: false),
                        JiraUserInForce = c.Boolean(nullable: false),
                        JiraQuery = c.String(maxLength: 4000),
                        TfsUserInForce = c.Boolean(nullable: false),
                        TfsQuery = c.String(maxLength: 4000),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.SyncProfiles", t => t.Id, cascadeDelete: true)
                .Index(t => t.Id);
        }
        
        public override void Down()
        {
            DropForeignKey("dbo.QueryFilters", "Id", "dbo.SyncProfiles");
            DropIndex("dbo.QueryFilters", new[] { "Id" });
            DropTable("dbo.QueryFilters");
        }
    }
}
