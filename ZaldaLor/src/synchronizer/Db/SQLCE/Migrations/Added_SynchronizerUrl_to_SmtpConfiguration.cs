/*
 * Adds an optional SynchronizerUrl text column to SmtpConfigurations, which Down removes again.
 */
using System;
using System.CodeDom.Compiler;
using System.Data.Entity.Migrations;
using System.Resources;
using System.Runtime.CompilerServices;

namespace synchronizer.Db.SQLCE.Migrations
{
    public sealed partial class Added_SynchronizerUrl_to_SmtpConfiguration : DbMigration
    {
        public override void Up()
        {
            // A nullable string capped at 2000 characters; existing rows start with NULL.
            AddColumn("dbo.SmtpConfigurations", "SynchronizerUrl", c => c.String(maxLength: 2000));
        }
        
        public override void Down()
        {
            DropColumn("dbo.SmtpConfigurations", "SynchronizerUrl");
        }
    }
}
