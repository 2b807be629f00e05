/*
 * Adds a required ToEmailAddress column and an IsEnabled flag to SmtpConfigurations; Down drops
 * both.
 */
using System;
using System.CodeDom.Compiler;
using System.Data.Entity.Migrations;
using System.Resources;
using System.Runtime.CompilerServices;

namespace synchronizer.Db.SQLCE.Migrations
{
    public sealed partial class ToEmailAddress_column_in_SmtpConfiguration : DbMigration
    {
        public override void Up()
        {
            // Both new columns are non-nullable, and ToEmailAddress is capped at 250 characters.
            AddColumn("dbo.SmtpConfigurations", "ToEmailAddress", c => c.String(nullable: false, maxLength: 250));
            AddColumn("dbo.SmtpConfigurations", "IsEnabled", c => c.Boolean(nullable: false));
        }

        public override void Down()
        {
            // Drops the columns in the reverse of the order Up created them.
            DropColumn("dbo.SmtpConfigurations", "IsEnabled");
            DropColumn("dbo.SmtpConfigurations", "ToEmailAddress");
        }
    }
}
