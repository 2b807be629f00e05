using System.CodeDom.Compiler;
using System.Data.Entity.Migrations.Infrastructure;
using System.Resources;
using System.Runtime.CompilerServices;

namespace synchronizer.Db.SQLCE.Migrations
{
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed partial class ToEmailAddress_column_in_SmtpConfiguration : IMigrationMetadata
    {
        string IMigrationMetadata.Id => "201810190925437_ToEmailAddress_column_in_SmtpConfiguration";

        string IMigrationMetadata.Source => null;

        string IMigrationMetadata.Target => Resources.GetString("Target");

        readonly ResourceManager Resources = new ResourceManager(typeof(ToEmailAddress_column_in_SmtpConfiguration));
    }
}
