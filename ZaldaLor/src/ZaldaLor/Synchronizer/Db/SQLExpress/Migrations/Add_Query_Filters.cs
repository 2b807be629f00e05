/*
 * Migration adding QueryFilters, which holds optional Jira and TFS project filters per sync
 * profile. Id is both the primary key and the foreign key to SyncProfiles, so a profile has at
 * most one filter row, removed with the profile by cascade.
 */
using System;
using System.Data.Entity.Migrations;

namespace ZaldaLor.Synchronizer.Db.SQLExpress.Migrations
{
    public partial class Add_Query_Filters : DbMigration
    {
        #region Interface Implementations
        public override void Down()
        {
            DropForeignKey("dbo.QueryFilters", "Id", "dbo.SyncProfiles");

            DropIndex("dbo.QueryFilters", new[] { "Id" });

            DropTable("dbo.QueryFilters");
        }

        public override void Up()
        {
            // c.Guid(false) and c.Boolean(false) pass nullable: false, so those columns are
            // required; the filter strings stay nullable with no set maximum length.
            CreateTable(
                    "dbo.QueryFilters",
                    c => new
                    {
                        Id = c.Guid(false),
                        UseProjectFilterForJira = c.Boolean(false),
                        ProjectFilterJira = c.String(),
                        UseProjectFilterForTfs = c.Boolean(false),
                        ProjectFilterTfs = c.String(),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.SyncProfiles", t => t.Id, cascadeDelete: true)
                .Index(t => t.Id);
        }
        #endregion
    }
}
