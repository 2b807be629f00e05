namespace synchronizer.Db.SQLCE.Migrations
{
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.4.4")]
    public sealed partial class AddAllRepositoriesForCheckins : IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(AddAllRepositoriesForCheckins));
        
        string IMigrationMetadata.Id
        {
            get { return "202210141244449_AddAllRepositoriesForCheckins"; }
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
