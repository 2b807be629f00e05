/*
 * Makes IssueHits.IssueKey required and adds the index IX_IssueKey_Repo over IssueKey and
 * RepositoryGuid; Down undoes both steps.
 */
namespace synchronizer.Db.SQLCE.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class IssueHits_Indexes : DbMigration
    {
        public override void Up()
        {
            // The column becomes NOT NULL here, so any existing row with a null IssueKey makes
            // this step fail.
            this.AlterColumn("dbo.IssueHits", "IssueKey", c => c.String(nullable: false, maxLength: 4000));
            this.CreateIndex("dbo.IssueHits", new[] { "IssueKey", "RepositoryGuid" }, name: "IX_IssueKey_Repo");
        }
        
        public override void Down()
        {
            // The index comes off first, mirroring Up's order, before IssueKey goes back to
            // allowing nulls.
            this.DropIndex("dbo.IssueHits", "IX_IssueKey_Repo");
            this.AlterColumn("dbo.IssueHits", "IssueKey", c => c.String(maxLength: 4000));
        }
    }
}
