/*
 * Swaps two pairs of columns: LoggingEventEntities trades SourceFileAndLine for GroupingString,
 * and SmtpConfigurations trades Timeout for TimeoutInSeconds; Down reverses each change.
 */
using System;
using System.CodeDom.Compiler;
using System.Data.Entity.Migrations;
using System.Resources;
using System.Runtime.CompilerServices;

namespace synchronizer.Db.SQLCE.Migrations
{
    public sealed partial class MailNotificationsDbFixes : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.LoggingEventEntities", "GroupingString", c => c.String(maxLength: 800));
            // A non-nullable int; values from Timeout are not copied over, because the add and the
            // drop are separate steps.
            AddColumn("dbo.SmtpConfigurations", "TimeoutInSeconds", c => c.Int(nullable: false));
            DropColumn("dbo.LoggingEventEntities", "SourceFileAndLine");
            DropColumn("dbo.SmtpConfigurations", "Timeout");
        }

        public override void Down()
        {
            // Down undoes Up in reverse order, recreating the old columns before dropping the new
            // ones.
            AddColumn("dbo.SmtpConfigurations", "Timeout", c => c.Int(nullable: false));
            AddColumn("dbo.LoggingEventEntities", "SourceFileAndLine", c => c.String(maxLength: 800));
            DropColumn("dbo.SmtpConfigurations", "TimeoutInSeconds");
            DropColumn("dbo.LoggingEventEntities", "GroupingString");
        }
    }
}
