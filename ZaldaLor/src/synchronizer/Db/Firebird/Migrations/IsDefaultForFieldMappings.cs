/*
 * Adds a non-nullable IsDefault flag to the field-mapping table. Its default of false means no
 * existing mapping starts as a default, and Down drops the column.
 */
namespace synchronizer.Db.Firebird.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class IsDefaultForFieldMappings : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.FieldMappings", "IsDefault", c => c.Boolean(nullable: false, defaultValue: false));
        }
        
        public override void Down()
        {
            DropColumn("dbo.FieldMappings", "IsDefault");
        }
    }
}
