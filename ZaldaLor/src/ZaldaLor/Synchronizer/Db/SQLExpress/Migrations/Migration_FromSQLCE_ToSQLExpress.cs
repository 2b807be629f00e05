/*
 * Up and Down alter no schema; applying it only records the migration in history.
 */
using System.Data.Entity.Migrations;

namespace ZaldaLor.Synchronizer.Db.SQLExpress.Migrations
{
    public partial class Migration_FromSQLCE_ToSQLExpress : DbMigration
    {
        public override void Up()
        {
        }
        
        public override void Down()
        {
        }
    }
}
