using System.CodeDom.Compiler;
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Infrastructure;
using System.Resources;

namespace ZaldaLor.Synchronizer.Db.SQLExpress.Migrations
{
    [GeneratedCode("EntityFramework.Migrations", "6.4.4")]
    public sealed class Add_Disabled_Profile_Reason_Column : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(Add_Disabled_Profile_Reason_Column));

        string IMigrationMetadata.Id => "202305181450405_Add_Disabled_Profile_Reason_Column";

        string IMigrationMetadata.Source => null;

        string IMigrationMetadata.Target => Resources.GetString("Target");

        public override void Up()
        {
            AddColumn("dbo.SyncProfiles", "DisabledReason", c => c.String(maxLength: 500));
        }

        public override void Down()
        {
            DropColumn("dbo.SyncProfiles", "DisabledReason");
        }
    }
}
