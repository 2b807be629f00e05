using System.CodeDom.Compiler;
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Infrastructure;

namespace synchronizer.Db.Firebird.Migrations
{
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed partial class InitialCreate : DbMigration, IMigrationMetadata
    {
        public override void Up()
        {
            CreateTable(
                "SCA_WORKITEMS",
                c => new
                    {
                        SCAWorkItemId = c.Guid(nullable: false),
                        CommitMessage = c.String(maxLength: 500),
                        CommitDescription = c.String(maxLength: 2000),
                        CommitId = c.String(maxLength: 256),
                        Url = c.String(maxLength: 500),
                        DisplayText = c.String(maxLength: 500),
                        Kind = c.String(maxLength: 500),
                        SubKind = c.String(maxLength: 500),
                        AuthorEmail = c.String(maxLength: 255),
                        AuthorDate = c.String(maxLength: 256),
                        CommitterName = c.String(maxLength: 2000),
                        CommitterEmail = c.String(maxLength: 256),
                        CommitterDate = c.String(maxLength: 500),
                        RepositoryUrl = c.String(maxLength: 500),
                        PathToSync = c.String(maxLength: 255),
                        PathSyncCommited = c.Boolean(nullable: false),
                        PathInSync = c.Boolean(nullable: false),
                        PrSyncCommited = c.Boolean(nullable: false),
                        PreviouslyModifiedDate = c.DateTime(nullable: false),
                        PreviouslySyncedDate = c.DateTime(nullable: false),
                        CurrentlyModifiedDate = c.DateTime(nullable: false),
                        CurrentlySyncedDate = c.DateTime(nullable: false),
                        LastFetchedDate = c.DateTime(nullable: false),
                        ReportType = c.Int(nullable: false),
                        CommitsEmptyFetchCount = c.Int(nullable: false),
                        SCAEmptyFetchCount = c.Int(nullable: false),
                        PathChangesEmptyFetchCount = c.Int(nullable: false),
                        RemainingActivitiesEmptyFetchCount = c.Int(nullable: false),
                        AnalyticsEmptyFetchCount = c.Int(nullable: false),
                        PullRequestsEmptyFetchCount = c.Int(nullable: false),
                        WorkItemsEmptyFetchCount = c.Int(nullable: false),
                        AdoWiSyncCommited = c.Boolean(nullable: false),
                        CommitSyncedPage = c.Int(nullable: false),
                        ADOWorkItemSyncedPage = c.Int(nullable: false),
                        PullRequestSyncedPage = c.Int(nullable: false),
                        PathSyncedPage = c.Int(nullable: false),
                        IsActive = c.Boolean(nullable: false),
                        SyncErrorMessage = c.String(maxLength: 2000),
                        SyncErrorCode = c.String(maxLength: 256),
                        SyncStatus = c.String(maxLength: 500),
                        CreatedBy = c.String(maxLength: 500),
                        RetryCount = c.Int(nullable: false),
                        ErrorCount = c.Int(nullable: false),
                        CreatedDate = c.DateTime(nullable: false),
                        ModifiedDate = c.DateTime(nullable: false),
                        ActivitySyncedPage = c.Int(nullable: false),
                        AnalyticsSyncedPage = c.Int(nullable: false),
                        CommitsTotalCount = c.Int(nullable: false),
                        PullRequestsTotalCount = c.Int(nullable: false),
                        WorkItemsTotalCount = c.Int(nullable: false),
                        ActivitiesTotalCount = c.Int(nullable: false),
                        SyncAttemptCount = c.Int(nullable: false),
                        ModifiedBy = c.String(maxLength: 500),
                    })
                .PrimaryKey(t => t.SCAWorkItemId);
            
        }
    }
}
