/*
 * Defines the Entity Framework Code First migration that builds the synchronizer's schema. Up
 * creates five tables and Down removes them again. SyncProfiles is the root table. FieldMappings,
 * Synchronizations and SynchronizationErrors each point to one profile, and ValueMappings each
 * point to one field mapping. The other part of this partial class supplies the migration id and
 * the stored target model that the migrations runner reads for this step.
 */
namespace synchronizer.Db.SQLCE.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class InitialCreate : DbMigration
    {
        /// <summary>
        /// Tables are created parent first, because each ForeignKey call needs its referenced table
        /// to exist already. Moving a child table above SyncProfiles or FieldMappings would make
        /// the migration fail.
        /// </summary>
        public override void Up()
        {
            // Root table keyed by a Guid that is not an identity column, so the application must
            // supply each profile's key. The dates, status, flags and counters are non-nullable,
            // while every string column may be null.
            CreateTable(
                "dbo.SyncProfiles",
                c => new
                    {
                        Guid = c.Guid(nullable: false),
                        SourceTeamUri = c.String(maxLength: 4000),
                        SourcePassword = c.String(maxLength: 4000),
                        SourceUser = c.String(maxLength: 4000),
                        SourceCollection = c.String(maxLength: 4000),
                        SourceProjectName = c.String(maxLength: 4000),
                        SourceProjectGuid = c.String(maxLength: 4000),
                        SourceUrl = c.String(maxLength: 4000),
                        TargetTeamUri = c.String(maxLength: 4000),
                        TargetPassword = c.String(maxLength: 4000),
                        TargetUser = c.String(maxLength: 4000),
                        TargetCollection = c.String(maxLength: 4000),
                        TargetProjectName = c.String(maxLength: 4000),
                        TargetProjectGuid = c.String(maxLength: 4000),
                        TargetUrl = c.String(maxLength: 4000),
                        DateCreated = c.DateTime(nullable: false),
                        LastSynchronization = c.DateTime(nullable: false),
                        StatusLastSynchronization = c.Int(nullable: false),
                        Deleted = c.Boolean(nullable: false),
                        ErrorCount = c.Int(nullable: false),
                        SyncDirection = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Guid);
            
            // FieldMappingId is an identity column, so the database assigns 1, 2, 3 and so on.
            // With cascadeDelete, deleting a profile also deletes its field mappings, and the
            // index on SyncProfile_Guid serves lookups of a profile's mappings.
            CreateTable(
                "dbo.FieldMappings",
                c => new
                    {
                        FieldMappingId = c.Int(nullable: false, identity: true),
                        SourceFieldRefName = c.String(maxLength: 4000),
                        SourceFieldName = c.String(maxLength: 4000),
                        TargetFieldRefName = c.String(maxLength: 4000),
                        TargetFieldName = c.String(maxLength: 4000),
                        DefaultColor = c.String(maxLength: 4000),
                        DefaultText = c.String(maxLength: 4000),
                        UserMapping = c.Int(nullable: false),
                        SkipIfEqual = c.Int(nullable: false),
                        ReadOnly = c.Boolean(nullable: false),
                        SyncProfile_Guid = c.Guid(nullable: false),
                    })
                .PrimaryKey(t => t.FieldMappingId)
                .ForeignKey("dbo.SyncProfiles", t => t.SyncProfile_Guid, cascadeDelete: true)
                .Index(t => t.SyncProfile_Guid);
            
            // Cascades from FieldMappings, so deleting one SyncProfile removes its field mappings
            // and, through them, every ValueMapping of those mappings.
            CreateTable(
                "dbo.ValueMappings",
                c => new
                    {
                        ValueMappingId = c.Int(nullable: false, identity: true),
                        SourceText = c.String(maxLength: 4000),
                        TargetText = c.String(maxLength: 4000),
                        FieldMapping_FieldMappingId = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.ValueMappingId)
                .ForeignKey("dbo.FieldMappings", t => t.FieldMapping_FieldMappingId, cascadeDelete: true)
                .Index(t => t.FieldMapping_FieldMappingId);
            
            // Most string columns here are capped at 4000 characters, but TargetWorkItemId and
            // TargetWorkItemRev are capped at 27, so values longer than 27 characters cannot be
            // stored in them.
            CreateTable(
                "dbo.Synchronizations",
                c => new
                    {
                        SynchronizationId = c.Int(nullable: false, identity: true),
                        SourceWorkItemId = c.String(maxLength: 4000),
                        SourceWorkItemRev = c.String(maxLength: 4000),
                        TargetWorkItemId = c.String(maxLength: 27),
                        TargetWorkItemRev = c.String(maxLength: 27),
                        ClosedReason = c.Int(nullable: false),
                        SyncProfile_Guid = c.Guid(nullable: false),
                    })
                .PrimaryKey(t => t.SynchronizationId)
                .ForeignKey("dbo.SyncProfiles", t => t.SyncProfile_Guid, cascadeDelete: true)
                .Index(t => t.SyncProfile_Guid);
            
            // Error rows hang off a profile directly, not off a synchronization row, and are
            // removed with the profile through cascade delete. Date is non-nullable, so every
            // stored error carries a timestamp.
            CreateTable(
                "dbo.SynchronizationErrors",
                c => new
                    {
                        SynchronizationErrorId = c.Int(nullable: false, identity: true),
                        WorkItemId = c.String(maxLength: 4000),
                        Message = c.String(maxLength: 4000),
                        Date = c.DateTime(nullable: false),
                        Type = c.String(maxLength: 4000),
                        Context = c.String(maxLength: 4000),
                        Severity = c.Int(nullable: false),
                        StackTrace = c.String(maxLength: 4000),
                        InnerMessage = c.String(maxLength: 4000),
                        InnerType = c.String(maxLength: 4000),
                        InnerStackTrace = c.String(maxLength: 4000),
                        SyncProfile_Guid = c.Guid(nullable: false),
                    })
                .PrimaryKey(t => t.SynchronizationErrorId)
                .ForeignKey("dbo.SyncProfiles", t => t.SyncProfile_Guid, cascadeDelete: true)
                .Index(t => t.SyncProfile_Guid);
            
        }
        
        /// <summary>
        /// Reverses Up in the opposite dependency order. Indexes and foreign keys go first, so no
        /// table is still referenced when it is dropped.
        /// </summary>
        public override void Down()
        {
            // Each index dropped here matches one created by an Index call in Up, named by its
            // table and column.
            DropIndex("dbo.SynchronizationErrors", new[] { "SyncProfile_Guid" });
            DropIndex("dbo.Synchronizations", new[] { "SyncProfile_Guid" });
            DropIndex("dbo.ValueMappings", new[] { "FieldMapping_FieldMappingId" });
            DropIndex("dbo.FieldMappings", new[] { "SyncProfile_Guid" });
            // Foreign keys are named by dependent table, column and principal table, the same
            // triple used when Up created them.
            DropForeignKey("dbo.SynchronizationErrors", "SyncProfile_Guid", "dbo.SyncProfiles");
            DropForeignKey("dbo.Synchronizations", "SyncProfile_Guid", "dbo.SyncProfiles");
            DropForeignKey("dbo.ValueMappings", "FieldMapping_FieldMappingId", "dbo.FieldMappings");
            DropForeignKey("dbo.FieldMappings", "SyncProfile_Guid", "dbo.SyncProfiles");
            // Child tables are dropped before their parents. ValueMappings must go before
            // FieldMappings, and all three profile children before SyncProfiles.
            DropTable("dbo.SynchronizationErrors");
            DropTable("dbo.Synchronizations");
            DropTable("dbo.ValueMappings");
            DropTable("dbo.FieldMappings");
            // Dropped last, since every other table referenced it.
            DropTable("dbo.SyncProfiles");
        }
    }
}
