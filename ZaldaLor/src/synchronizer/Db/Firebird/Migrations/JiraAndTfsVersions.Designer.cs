namespace synchronizer.Db.Firebird.Migrations
{
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed partial class JiraAndTfsVersions : IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(JiraAndTfsVersions));
        
        string IMigrationMetadata.Id
        {
            get { return "201805071209022_JiraAndTfsVersions"; }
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
