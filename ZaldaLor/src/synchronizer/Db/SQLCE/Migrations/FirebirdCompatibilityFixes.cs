namespace synchronizer.Db.SQLCE.Migrations
{
    using System;
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed class FirebirdCompatibilityFixes : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(FirebirdCompatibilityFixes));
        
        string IMigrationMetadata.Id
        {
            get { return "201709111157049_FirebirdCompatibilityFixes"; }
        }
        
        string IMigrationMetadata.Source
        {
            get { return null; }
        }
        
        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }
        
        public override void Up()
        {
            this.DropForeignKey("dbo.ValueMappings", "FieldMapping_FieldMappingId", "dbo.FieldMappings");
            
            RenameDateTimeColumn("dbo.SyncProfiles", "InitialSyncTfsToJiraStartTimeUtc", "InitSyncTfsToJiraStartTimeUtc");
            RenameDateTimeColumn("dbo.SyncProfiles", "InitialSyncTfsToJiraFinishTimeUtc", "InitSyncTfsToJiraFinishTimeUtc");
            RenameDateTimeColumn("dbo.SyncProfiles", "InitialSyncJiraToTfsStartTimeUtc", "InitSyncJiraToTfsStartTimeUtc");
            RenameDateTimeColumn("dbo.SyncProfiles", "InitialSyncJiraToTfsFinishTimeUtc", "InitSyncJiraToTfsFinishTimeUtc");
            RenameIntColumn("dbo.SyncProfiles", "InitialSyncWorkItemsSynchronized", "InitSyncWorkItemsSynchronized");


            var tmpTableName = "[FieldMappings_TMP]";
            var createTableSql = $"CREATE TABLE {tmpTableName} ( [Id] INT NOT NULL IDENTITY (1, 1), [JiraField] NVARCHAR(4000), [TfsField] NVARCHAR(4000), [JiraDefaultValue] NVARCHAR(4000), [TfsDefaultValue] NVARCHAR(4000), [JiraType] NVARCHAR(4000), [TfsType] NVARCHAR(4000), [MappingMode] INT NOT NULL, [MappingDirection] INT NOT NULL, [IgnoreIllegalStateTransitions] BIT NOT NULL, [SyncProfile_Guid] UNIQUEIDENTIFIER NOT NULL, [JiraCustomFieldName] NVARCHAR(4000), [TfsListSeparator] NVARCHAR(3) DEFAULT ', ' );";
            RecreateTableWithNewKeyFieldName(createTableSql, "FieldMappings", () => {
                AddPrimaryKey("FieldMappings", "Id");
                CreateIndex("FieldMappings", "SyncProfile_Guid", false, "IX_SyncProfile_Guid");
                AddForeignKey("dbo.FieldMappings", "SyncProfile_Guid", "dbo.SyncProfiles", "guid", true, "FK_FieldMap_SyncProfile");
            });
            
            var tmpTableName2 = "[SynchronizationErrors_TMP]";
            var createTableSql2 = $"CREATE TABLE {tmpTableName2} ( [Id] INT NOT NULL IDENTITY (1, 1), [JiraIssueKey] NVARCHAR(4000), [TfsWorkItemId] NVARCHAR(4000), [TimestampUtc] DATETIME NOT NULL, [ErrorDetails] NVARCHAR(4000), [ErrorSummary] NVARCHAR(4000), [FieldMappingId] INT NOT NULL, [JiraField] NVARCHAR(4000), [TfsField] NVARCHAR(4000), [JiraType] NVARCHAR(4000), [TfsType] NVARCHAR(4000), [SyncProfile_Guid] UNIQUEIDENTIFIER NOT NULL, [JiraIssueUpdateDateUtcString] NVARCHAR(27), [TfsWorkItemRevision] INT NOT NULL DEFAULT 0, [Direction] INT NOT NULL DEFAULT 0, [JiraCustomFieldName] NVARCHAR(4000), [ForceSynchronization] BIT, [IssueUrl] NVARCHAR(4000), [WorkItemUrl] NVARCHAR(4000), [Discriminator] NVARCHAR(128) NOT NULL DEFAULT '' );";
            RecreateTableWithNewKeyFieldName(createTableSql2, "SynchronizationErrors", () => {
                AddPrimaryKey("SynchronizationErrors", "Id");
                CreateIndex("SynchronizationErrors", "SyncProfile_Guid", false, "IX_SyncProfile_Guid");
                AddForeignKey("dbo.SynchronizationErrors", "SyncProfile_Guid", "dbo.SyncProfiles", "guid", true, "FK_SyncErr_SyncProfile");
            });
            
            var tmpTableName3 = "[SynchronizationFilters_TMP]";
            var createTableSql3 = $"CREATE TABLE {tmpTableName3} ( [Id] INT NOT NULL IDENTITY (1, 1), [FieldName] NVARCHAR(4000), [FieldId] NVARCHAR(4000), [FieldValue] NVARCHAR(4000), [TypeInt] INT NOT NULL, [OperatorInt] INT NOT NULL, [SyncProfile_Guid] UNIQUEIDENTIFIER NOT NULL );";
            RecreateTableWithNewKeyFieldName(createTableSql3, "SynchronizationFilters", () => {
                AddPrimaryKey("SynchronizationFilters", "Id");
                CreateIndex("SynchronizationFilters", "SyncProfile_Guid", false, "IX_SyncProfile_Guid");
                AddForeignKey("dbo.SynchronizationFilters", "SyncProfile_Guid", "dbo.SyncProfiles", "guid", true, "FK_SyncFiltr_SyncProfile");
            });
            
            var tmpTableName4 = "[ValueMappings_TMP]";
            var createTableSql4 = $"CREATE TABLE {tmpTableName4} ( [Id] INT NOT NULL IDENTITY (1, 1), [JiraValue] NVARCHAR(4000), [TfsValue] NVARCHAR(4000), [FieldMapping_Id] INT NOT NULL, [IsDefault] BIT NOT NULL DEFAULT 0 );";
            RecreateTableWithNewKeyFieldName(createTableSql4, "ValueMappings", () => {
                AddPrimaryKey("ValueMappings", "Id");
                CreateIndex("ValueMappings", "FieldMapping_Id", false, "IX_FieldMapping_Id");
                AddForeignKey("dbo.ValueMappings", "FieldMapping_Id", "dbo.FieldMappings", "Id", true, "FK_ValMap_FieldMap");
            });
            
            var tmpTableName6 = "[Synchronizations_TMP]";
            var createTableSql6 = $"CREATE TABLE {tmpTableName6} ( [Id] INT NOT NULL IDENTITY (1, 1), [IssueKey] NVARCHAR(4000), [WorkItemId] NVARCHAR(4000), [SynchronizationDateUtcString] NVARCHAR(27), [JiraIssueUpdateDateUtcString] NVARCHAR(27), [TfsWorkItemRevision] INT NOT NULL, [SyncProfile_Guid] UNIQUEIDENTIFIER NOT NULL );";
            RecreateTableWithNewKeyFieldName(createTableSql6, "Synchronizations", () => {
                AddPrimaryKey("Synchronizations", "Id");
                CreateIndex("Synchronizations", "SyncProfile_Guid", false, "IX_SyncProfile_Guid");
                AddForeignKey("dbo.Synchronizations", "SyncProfile_Guid", "dbo.SyncProfiles", "guid", true, "FK_Sync_SyncProfile");
            });
        }
        
        public void RecreateTableWithNewKeyFieldName(string createTableSql, string tableName, Action afterFunc)
        {
            Sql(createTableSql);
            Sql($"set identity_insert {tableName}_TMP ON");
            Sql($"insert into {tableName}_TMP select * from {tableName}");
            Sql($"set identity_insert {tableName}_TMP OFF");
            Sql($"drop table {tableName}");
            Sql($"sp_rename '{tableName}_TMP', '{tableName}'");
            afterFunc();
        }

        public void ReverseRenameFieldMappingColumnAndIndex(string table, string indexName, string newIndexName)
        {
            DropIndex(table, new[] { indexName });
            RenameIntColumn(table, indexName, "FieldMapping_FieldMappingId");
            CreateIndex(table, "FieldMapping_FieldMappingId", false, newIndexName);
        }

        public void RenameDateTimeColumn(string table, string name, string newName)
        {
            AddColumn(table, newName, c => c.DateTime());
            Sql($"Update {table.Replace("dbo.", "")} Set {newName} = {name}");
            DropColumn(table, name);
        }

        public void RenameIntColumn(string table, string name, string newName)
        {
            AddColumn(table, newName, c => c.Int(nullable: false));
            Sql($"Update {table.Replace("dbo.", "")} Set {newName} = {name}");
            DropColumn(table, name);
        }

        public override void Down()
        {
            DropForeignKey("ValueMappings", "FK_ValMap_FieldMap");                                                                                             

            
            var tmpTableName = "[FieldMappings_TMP]";
            var createTableSql = $"CREATE TABLE {tmpTableName} ( [FieldMappingId] INT NOT NULL IDENTITY (1, 1), [JiraField] NVARCHAR(4000), [TfsField] NVARCHAR(4000), [JiraDefaultValue] NVARCHAR(4000), [TfsDefaultValue] NVARCHAR(4000), [JiraType] NVARCHAR(4000), [TfsType] NVARCHAR(4000), [MappingMode] INT NOT NULL, [MappingDirection] INT NOT NULL, [IgnoreIllegalStateTransitions] BIT NOT NULL, [SyncProfile_Guid] UNIQUEIDENTIFIER NOT NULL, [JiraCustomFieldName] NVARCHAR(4000), [TfsListSeparator] NVARCHAR(3) DEFAULT ', ' );";
            RecreateTableWithNewKeyFieldName(createTableSql, "FieldMappings", () => {
                AddPrimaryKey("FieldMappings", "FieldMappingId");
                CreateIndex("FieldMappings", "SyncProfile_Guid");
                AddForeignKey("dbo.FieldMappings", "SyncProfile_Guid", "dbo.SyncProfiles", "guid", true);
            });
            
            var tmpTableName2 = "[SynchronizationErrors_TMP]";
            var createTableSql2 = $"CREATE TABLE {tmpTableName2} ( [SynchronizationErrorId] INT NOT NULL IDENTITY (1, 1), [JiraIssueKey] NVARCHAR(4000), [TfsWorkItemId] NVARCHAR(4000), [TimestampUtc] DATETIME NOT NULL, [ErrorDetails] NVARCHAR(4000), [ErrorSummary] NVARCHAR(4000), [FieldMappingId] INT NOT NULL, [JiraField] NVARCHAR(4000), [TfsField] NVARCHAR(4000), [JiraType] NVARCHAR(4000), [TfsType] NVARCHAR(4000), [SyncProfile_Guid] UNIQUEIDENTIFIER NOT NULL, [JiraIssueUpdateDateUtcString] NVARCHAR(27), [TfsWorkItemRevision] INT NOT NULL DEFAULT 0, [Direction] INT NOT NULL DEFAULT 0, [JiraCustomFieldName] NVARCHAR(4000), [ForceSynchronization] BIT, [IssueUrl] NVARCHAR(4000), [WorkItemUrl] NVARCHAR(4000), [Discriminator] NVARCHAR(128) NOT NULL DEFAULT '' );";
            RecreateTableWithNewKeyFieldName(createTableSql2, "SynchronizationErrors", () => {
                AddPrimaryKey("SynchronizationErrors", "SynchronizationErrorId");
                CreateIndex("SynchronizationErrors", "SyncProfile_Guid");
                AddForeignKey("dbo.SynchronizationErrors", "SyncProfile_Guid", "dbo.SyncProfiles", "guid", true);
            });
            
            var tmpTableName3 = "[SynchronizationFilters_TMP]";
            var createTableSql3 = $"CREATE TABLE {tmpTableName3} ( [SynchronizationFilterId] INT NOT NULL IDENTITY (1, 1), [FieldName] NVARCHAR(4000), [FieldId] NVARCHAR(4000), [FieldValue] NVARCHAR(4000), [TypeInt] INT NOT NULL, [OperatorInt] INT NOT NULL, [SyncProfile_Guid] UNIQUEIDENTIFIER NOT NULL );";
            RecreateTableWithNewKeyFieldName(createTableSql3, "SynchronizationFilters", () => {
                AddPrimaryKey("SynchronizationFilters", "SynchronizationFilterId");
                CreateIndex("SynchronizationFilters", "SyncProfile_Guid");
                AddForeignKey("dbo.SynchronizationFilters", "SyncProfile_Guid", "dbo.SyncProfiles", "guid", true);
            });
            
            var tmpTableName4 = "[ValueMappings_TMP]";
            var createTableSql4 = $"CREATE TABLE {tmpTableName4} ( [ValueMappingId] INT NOT NULL IDENTITY (1, 1), [JiraValue] NVARCHAR(4000), [TfsValue] NVARCHAR(4000), [FieldMapping_FieldMappingId] INT NOT NULL, [IsDefault] BIT NOT NULL DEFAULT 0 );";
            RecreateTableWithNewKeyFieldName(createTableSql4, "ValueMappings", () => {
                AddPrimaryKey("ValueMappings", "ValueMappingId");
                CreateIndex("ValueMappings", "FieldMapping_FieldMappingId");
                AddForeignKey("dbo.ValueMappings", "FieldMapping_FieldMappingId", "dbo.FieldMappings", "FieldMappingId", true);
            });
            
            var tmpTableName6 = "[Synchronizations_TMP]";
            var createTableSql6 = $"CREATE TABLE {tmpTableName6} ( [SynchronizationId] INT NOT NULL IDENTITY (1, 1), [IssueKey] NVARCHAR(4000), [WorkItemId] NVARCHAR(4000), [SynchronizationDateUtcString] NVARCHAR(27), [JiraIssueUpdateDateUtcString] NVARCHAR(27), [TfsWorkItemRevision] INT NOT NULL, [SyncProfile_Guid] UNIQUEIDENTIFIER NOT NULL );";
            RecreateTableWithNewKeyFieldName(createTableSql6, "Synchronizations", () => {
                AddPrimaryKey("Synchronizations", "SynchronizationId");
                CreateIndex("Synchronizations", "SyncProfile_Guid");
                AddForeignKey("dbo.Synchronizations", "SyncProfile_Guid", "dbo.SyncProfiles", "guid", true);
            });
            
            RenameDateTimeColumn("dbo.SyncProfiles", "InitSyncTfsToJiraStartTimeUtc", "InitialSyncTfsToJiraStartTimeUtc");
            RenameDateTimeColumn("dbo.SyncProfiles", "InitSyncTfsToJiraFinishTimeUtc", "InitialSyncTfsToJiraFinishTimeUtc");
            RenameDateTimeColumn("dbo.SyncProfiles", "InitSyncJiraToTfsStartTimeUtc", "InitialSyncJiraToTfsStartTimeUtc");
            RenameDateTimeColumn("dbo.SyncProfiles", "InitSyncJiraToTfsFinishTimeUtc", "InitialSyncJiraToTfsFinishTimeUtc");
            RenameIntColumn("dbo.SyncProfiles", "InitSyncWorkItemsSynchronized", "InitialSyncWorkItemsSynchronized");

          }
    }
}
