/*
 * Schema migration that adds an optional DisabledReason column to dbo.SyncProfiles, and whose Down
 * step drops it to reverse the change.
 */
using System;
using System.CodeDom.Compiler;
using System.Data.Entity.Migrations;
using System.Resources;

namespace synchronizer.Db.Firebird.Migrations
{
    public sealed partial class Add_Disabled_Profile_Reason_Column : DbMigration
    {
        public override void Up()
        {
            // The column is nullable, so existing rows need no default value.
            AddColumn("dbo.SyncProfiles", "DisabledReason", c => c.String(maxLength: 500, nullable: true));
        }
        
        public override void Down()
        {
            DropColumn("dbo.SyncProfiles", "DisabledReason");
        }
    }
}
