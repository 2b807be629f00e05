using System.CodeDom.Compiler;
using System.Data.Entity.Migrations.Infrastructure;
using System.Resources;
using System.Runtime.CompilerServices;

namespace synchronizer.Db.SQLCE.Migrations
{
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed partial class Added_smtp_ciphered_password : IMigrationMetadata
    {
        string IMigrationMetadata.Id => "201810311320273_Added_smtp_ciphered_password";

        string IMigrationMetadata.Source => null;

        string IMigrationMetadata.Target => Resources.GetString("Target");

        readonly ResourceManager Resources = new ResourceManager(typeof(Added_smtp_ciphered_password));
    }
}
