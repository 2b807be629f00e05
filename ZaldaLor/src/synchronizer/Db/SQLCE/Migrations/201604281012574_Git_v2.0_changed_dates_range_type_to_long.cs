/*
 * Replaces the two DateTime scan-range columns on TfsRepositories with long timestamp columns, and
 * turns them back into DateTime columns on downgrade. Both directions add the new columns first
 * and then drop the old ones, and no statement copies values between them.
 */
namespace synchronizer.Db.SQLCE.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    public sealed class Git_v20_changed_dates_range_type_to_long : DbMigration, IMigrationMetadata
    {
        public override void Up()
        {
            // The new columns are non-nullable and get no default here.
            AddColumn("dbo.TfsRepositories", "OldestScannedItemTimestamp", c => c.Long(nullable: false));
            AddColumn("dbo.TfsRepositories", "LatestScannedItemTimestamp", c => c.Long(nullable: false));
            DropColumn("dbo.TfsRepositories", "OldestScannedItemUtc");
            DropColumn("dbo.TfsRepositories", "LatestScannedItemUtc");
        }
        
        public override void Down()
        {
            AddColumn("dbo.TfsRepositories", "LatestScannedItemUtc", c => c.DateTime(nullable: false));
            AddColumn("dbo.TfsRepositories", "OldestScannedItemUtc", c => c.DateTime(nullable: false));
            DropColumn("dbo.TfsRepositories", "LatestScannedItemTimestamp");
            DropColumn("dbo.TfsRepositories", "OldestScannedItemTimestamp");
        }

        string IMigrationMetadata.Id
        {
            // The Id keeps the dot in "v2.0" that the class name drops; Entity Framework records
            // applied migrations by this Id.
            get { return "201604281012574_Git_v2.0_changed_dates_range_type_to_long"; }
        }
        
        string IMigrationMetadata.Source
        {
            // Source is null, so no source model snapshot is supplied.
            get { return null; }
        }
        
        string IMigrationMetadata.Target
        {
            // Target is read from the "Target" entry of the resources tied to this class.
            get { return Resources.GetString("Target"); }
        }
        
        private readonly ResourceManager Resources = new ResourceManager(typeof(Git_v20_changed_dates_range_type_to_long));
    }
}
