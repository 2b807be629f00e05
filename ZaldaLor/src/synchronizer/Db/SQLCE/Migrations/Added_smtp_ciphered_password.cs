/*
 * Replaces the SmtpConfigurations Password column with CipheredPassword; Down restores Password as
 * a required column and drops CipheredPassword.
 */
using System;
using System.CodeDom.Compiler;
using System.Data.Entity.Migrations;
using System.Resources;

namespace synchronizer.Db.SQLCE.Migrations
{
    public sealed partial class Added_smtp_ciphered_password : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.SmtpConfigurations", "CipheredPassword", c => c.String(maxLength: 800));
            // Password is dropped after the new column is added, and its values are not copied
            // into CipheredPassword.
            DropColumn("dbo.SmtpConfigurations", "Password");
        }
        
        public override void Down()
        {
            AddColumn("dbo.SmtpConfigurations", "Password", c => c.String(nullable: false, maxLength: 500));
            DropColumn("dbo.SmtpConfigurations", "CipheredPassword");
        }
    }
}
