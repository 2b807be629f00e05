using System.CodeDom.Compiler;
using System.Data.Entity.Migrations.Infrastructure;
using System.Resources;

namespace synchronizer.Db.SQLCE.Migrations
{
    [GeneratedCode("EntityFramework.Migrations", "6.0.0-20911")]
    public sealed partial class Replace_Init_Sync_Direction_Flags_With_Enum : IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(Replace_Init_Sync_Direction_Flags_With_Enum));

        string IMigrationMetadata.Id
        {
            get { return "201609151208222_Replace_Init_Sync_Direction_Flags_With_Enum"; }
        }
        
        string IMigrationMetadata.Source
        {
            get { return null; }
        }
        
        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }
    }
}
