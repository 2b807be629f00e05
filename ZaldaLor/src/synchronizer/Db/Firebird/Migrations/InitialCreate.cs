namespace synchronizer.Db.Firebird.Migrations
{
    using System;
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed partial class InitialCreate : DbMigration, IMigrationMetadata
    {
        public override void Up()
        {
            CreateTable(
                "dbo.ApplicationSettings",
                c => new
                    {
                        Key = c.String(nullable: false, maxLength: 128),
                        Value = c.String(maxLength: 4000),
                    })
                .PrimaryKey(t => t.Key, clustered: true);
            
            CreateTable(
                "dbo.TfsChanges",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        FileName = c.String(maxLength: 4000),
                        ChangesetId = c.Long(nullable: false),
                        ItemId = c.Int(nullable: false),
                        IsDeleted = c.Boolean(nullable: false),
                        TfsChangeSet_Id = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id, clustered: true)
                .ForeignKey("dbo.TfsChangeSets", t => t.TfsChangeSet_Id, cascadeDelete: true, name: "FK_Chng_ChngSet")
                .Index(t => t.TfsChangeSet_Id);
            
            CreateTable(
                "dbo.TfsChangeSets",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        ChangesetId = c.Long(nullable: false),
                        Owner = c.String(maxLength: 40),
                        CommittedOn = c.DateTime(nullable: false),
                        Comment = c.String(maxLength: 500),
                        SequenceNumber = c.Int(nullable: false),
                        FullComment = c.String(maxLength: 4000),
                        TfsRepository_Guid = c.Guid(nullable: false),
                    })
                .PrimaryKey(t => t.Id, clustered: true)
                .ForeignKey("dbo.TfsRepositories", t => t.TfsRepository_Guid, cascadeDelete: true, name: "FK_ChngSet_Repo")
                .Index(t => t.TfsRepository_Guid, name: "IX_ChngSet_Repo");
            
            CreateTable(
                "dbo.TfsCheckinNotes",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Name = c.String(maxLength: 500),
                        Value = c.String(maxLength: 4000),
                        TfsChangeSet_Id = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id, clustered: true)
                .ForeignKey("dbo.TfsChangeSets", t => t.TfsChangeSet_Id, cascadeDelete: true, name: "FK_Notes_ChngSet")
                .Index(t => t.TfsChangeSet_Id, name: "IX_Note_ChngSet");
            
            CreateTable(
                "dbo.IssueHits",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        IssueKey = c.String(nullable: false, maxLength: 255),
                        RepositoryGuid = c.Guid(nullable: false),
                        TfsChangeSet_Id = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id, clustered: true)
                .ForeignKey("dbo.TfsChangeSets", t => t.TfsChangeSet_Id, cascadeDelete: true, name: "FK_IssueHit_ChngSet")
                .Index(t => new { t.IssueKey, t.RepositoryGuid }, name: "IX_IssueKey_Repo")
                .Index(t => t.TfsChangeSet_Id);
            
            CreateTable(
                "dbo.ProjectHits",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        ProjectKey = c.String(maxLength: 256),
                        RepositoryGuid = c.Guid(nullable: false),
                        TfsChangeSet_Id = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id, clustered: true)
                .ForeignKey("dbo.TfsChangeSets", t => t.TfsChangeSet_Id, cascadeDelete: true, name: "FK_ProjHit_ChngSet")
                .Index(t => t.TfsChangeSet_Id);
            
            CreateTable(
                "dbo.TfsRepositories",
                c => new
                    {
                        Guid = c.Guid(nullable: false),
                        Uri = c.String(maxLength: 2000),
                        TpcName = c.String(maxLength: 256),
                        TpcCollectionUri = c.String(maxLength: 500),
                        Name = c.String(maxLength: 500),
                        Path = c.String(maxLength: 500),
                        ProjectName = c.String(maxLength: 260),
                        TfsId = c.String(maxLength: 10),
                        LastSyncedChangeSet = c.Long(nullable: false),
                        LastPolledChangeSet = c.Long(nullable: false),
                        SequenceNumber = c.Long(nullable: false),
                        LastChangesetId = c.Long(nullable: false),
                        LastReconciledChangesetId = c.Long(nullable: false),
                        CheckinsScanStart = c.DateTime(nullable: false),
                        RepositoryType = c.Int(nullable: false),
                        SyncStatus = c.Int(nullable: false),
                        IsMissing = c.Boolean(nullable: false),
                        IsDeleted = c.Boolean(nullable: false),
                        RequireTaskReference = c.Boolean(nullable: false),
                        Server_DomainLogin = c.String(maxLength: 40),
                        Server_DomainPassword = c.String(maxLength: 200),
                        Server_ClientAssignedIdentity = c.String(maxLength: 500),
                        Server_ClientAssignedHttpAcceptHeader = c.String(maxLength: 40),
                        FallbackCommitComment = c.String(maxLength: 4000),
                        ArtifactLinkPattern = c.String(maxLength: 40),
                        LastOnlineAt = c.DateTime(),
                        CheckinsScanActive = c.Boolean(nullable: false),
                        JiraCheckinsScanConfig_Guid = c.Guid(nullable: false),
                    })
                .PrimaryKey(t => t.Guid, clustered: true)
                .ForeignKey("dbo.JiraCheckinsScanConfigs", t => t.JiraCheckinsScanConfig_Guid, cascadeDelete: true, name: "FK_Repo_ScanConfig")
                .Index(t => t.JiraCheckinsScanConfig_Guid, name: "IX_Repo_ScanConfig");
            
            CreateTable(
                "dbo.GitCommitIndexItems",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        CommitHash = c.String(maxLength: 4000),
                        Converted = c.Boolean(nullable: false),
                        Built = c.Boolean(nullable: false),
                        TfsRepository_Guid = c.Guid(nullable: false),
                    })
                .PrimaryKey(t => t.Id, clustered: true)
                .ForeignKey("dbo.TfsRepositories", t => t.TfsRepository_Guid, cascadeDelete: true, name: "FK_GitCmt_Repo")
                .Index(t => t.TfsRepository_Guid, name: "IX_GitCmt_Repo");
            
            CreateTable(
                "dbo.JiraCheckinsScanConfigs",
                c => new
                    {
                        Guid = c.Guid(nullable: false),
                        Name = c.String(maxLength: 2000),
                        Url = c.String(maxLength: 4000),
                    })
                .PrimaryKey(t => t.Guid, clustered: true);
            
            CreateTable(
                "dbo.FieldMappings",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        SourceName = c.String(maxLength: 255),
                        SourceFullName = c.String(maxLength: 500),
                        SourceValues = c.String(maxLength: 2000),
                        SourceTargetAllowedValues = c.String(maxLength: 2000),
                        PlanToProjectKey = c.String(maxLength: 500),
                        PlanToName = c.String(maxLength: 255),
                        PlanToFullName = c.String(maxLength: 500),
                        SourceTypeFullName = c.String(maxLength: 10),
                        Direction = c.Int(nullable: false),
                        TransformationMethod = c.Int(nullable: false),
                        IsNameMapping = c.Boolean(nullable: false),
                        SyncProfile_Guid = c.Guid(nullable: false),
                    })
                .PrimaryKey(t => t.Id, clustered: true)
                .ForeignKey("dbo.SyncProfiles", t => t.SyncProfile_Guid, cascadeDelete: true, name: "FK_FieldMap_SyncProf")
                .Index(t => t.SyncProfile_Guid, name: "IX_FieldMap_SyncProf");
            
            CreateTable(
                "dbo.ValueMappings",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        SourceValue = c.String(maxLength: 4000),
                        TargetValue = c.String(maxLength: 4000),
                        NotFound = c.Boolean(nullable: false),
                        FieldMapping_Id = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id, clustered: true)
                .ForeignKey("dbo.FieldMappings", t => t.FieldMapping_Id, cascadeDelete: true, name: "FK_ValMap_FieldMap")
                .Index(t => t.FieldMapping_Id, name: "IX_ValMap_FieldMap");
            
            CreateTable(
                "dbo.SyncProfiles",
                c => new
                    {
                        Guid = c.Guid(nullable: false),
                        SourceKey = c.String(maxLength: 500),
                        SourceTpcName = c.String(maxLength: 2000),
                        SourceRinoName = c.String(maxLength: 256),
                        TargetKey = c.String(maxLength: 500),
                        Name = c.String(maxLength: 500),
                        DetectorHost = c.String(maxLength: 500),
                        StarterHost = c.String(maxLength: 500),
                        SourceProjectKey = c.String(maxLength: 255),
                        TargetRinoName = c.String(maxLength: 256),
                        TargetTpcName = c.String(maxLength: 2000),
                        SourceTeamName = c.String(maxLength: 256),
                        SourceAreaPath = c.String(maxLength: 500),
                        TargetAreaPath = c.String(maxLength: 500),
                        TargetProjectKey = c.String(maxLength: 255),
                        Disabled = c.Boolean(nullable: false),
                        ThrowRecordErrors = c.Boolean(nullable: false),
                        ScheduleAfterManualSync = c.Boolean(nullable: false),
                        Inserted = c.DateTime(nullable: false),
                        Updated = c.DateTime(nullable: false),
                        DetectorUpdated = c.DateTime(nullable: false),
                        LastSyncFinished = c.DateTime(nullable: false),
                        LastSyncStarted = c.DateTime(nullable: false),
                        Direction = c.Int(nullable: false),
                        SyncSchedulerStrategy = c.Int(nullable: false),
                        AffectConditionType = c.Int(nullable: false),
                        SyncStarterProgress = c.Int(nullable: false),
                        SyncDetectorProgress = c.Int(nullable: false),
                        SyncSchedulerStatus = c.Int(nullable: false),
                        SyncStarterAvgTimePerItemMs = c.Int(nullable: false),
                        Version = c.Int(nullable: false),
                        SnoozeStatus = c.Boolean(nullable: false),
                        SyncIntervalMinutes = c.Int(nullable: false),
                        RetryCount = c.Int(nullable: false),
                        BatchSize = c.Int(nullable: false),
                        MaxErrorCount = c.Int(nullable: false),
                        MaintenanceMode = c.Boolean(nullable: false),
                        LastRequestIdentity = c.String(maxLength: 2000),
                        LastSchedulerNotes = c.String(maxLength: 256),
                        LastMaintenanceModeIdentity = c.String(maxLength: 500),
                        LastErrorMessage = c.String(maxLength: 500),
                        LastSyncItemsCount = c.Int(nullable: false),
                        LastSyncErrorsCount = c.Int(nullable: false),
                        SyncStarterUpdated = c.DateTime(nullable: false),
                        SnoozedUntil = c.DateTime(nullable: false),
                        LastReadyStatus = c.Int(nullable: false),
                        SourceItemsCount = c.Int(nullable: false),
                        TargetItemsCount = c.Int(nullable: false),
                        CreatedItemsCount = c.Int(nullable: false),
                        UpdatedItemsCount = c.Int(nullable: false),
                        SkippedItemsCount = c.Int(nullable: false),
                        FailedItemsCount = c.Int(nullable: false),
                        Description = c.String(maxLength: 500),
                    })
                .PrimaryKey(t => t.Guid, clustered: true);
            
            CreateTable(
                "dbo.SynchronizationErrors",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        ExceptionType = c.String(maxLength: 256),
                        ExceptionMessage = c.String(maxLength: 500),
                        Inserted = c.DateTime(nullable: false),
                        Context = c.String(maxLength: 4000),
                        Operation = c.String(maxLength: 500),
                        ThisWasPartOfMessageNo = c.Int(nullable: false),
                        Project = c.String(maxLength: 255),
                        TPCUri = c.String(maxLength: 500),
                        TfsSsoUser = c.String(maxLength: 500),
                        ExceptionSource = c.String(maxLength: 255),
                        TfsImpersonatedUser = c.String(maxLength: 500),
                        ItemKey = c.String(maxLength: 27),
                        Direction = c.Int(nullable: false),
                        Severity = c.Int(nullable: false),
                        SyncProfile_Guid = c.Guid(nullable: false),
                    })
                .PrimaryKey(t => t.Id, clustered: true)
                .ForeignKey("dbo.SyncProfiles", t => t.SyncProfile_Guid, cascadeDelete: true, name: "FK_SyncErr_SyncProf")
                .Index(t => t.SyncProfile_Guid, name: "IX_SyncErr_SyncProf");
            
            CreateTable(
                "dbo.SynchronizationFilters",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        WorkItemTypes = c.String(maxLength: 4000),
                        DynamicFields = c.String(maxLength: 4000),
                        StaticFields = c.String(maxLength: 4000),
                        AreaLimit = c.Int(nullable: false),
                        Source = c.Int(nullable: false),
                        SyncProfile_Guid = c.Guid(nullable: false),
                    })
                .PrimaryKey(t => t.Id, clustered: true)
                .ForeignKey("dbo.SyncProfiles", t => t.SyncProfile_Guid, cascadeDelete: true, name: "FK_SyncFiltr_SyncProf")
                .Index(t => t.SyncProfile_Guid, name: "IX_SyncFilt_SyncProf");
            
            CreateTable(
                "dbo.Synchronizations",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        SourcePlan = c.String(maxLength: 256),
                        SourcePlanTpc = c.String(maxLength: 500),
                        TargetPlan = c.String(maxLength: 27),
                        TargetPlanTpc = c.String(maxLength: 27),
                        Status = c.Int(nullable: false),
                        SyncProfile_Guid = c.Guid(nullable: false),
                    })
                .PrimaryKey(t => t.Id, clustered: true)
                .ForeignKey("dbo.SyncProfiles", t => t.SyncProfile_Guid, cascadeDelete: true, name: "FK_Syncs_SyncProf")
                .Index(t => t.SyncProfile_Guid, name: "IX_Syncs_SyncProf");
            
        }
    }
}
