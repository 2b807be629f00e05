namespace synchronizer.Db.Firebird.Migrations
{
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed partial class SynchronizationWiKeyIndex : IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(SynchronizationWiKeyIndex));
        
        string IMigrationMetadata.Id
        {
            get { return "201805301133549_SynchronizationWiKeyIndex"; }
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
