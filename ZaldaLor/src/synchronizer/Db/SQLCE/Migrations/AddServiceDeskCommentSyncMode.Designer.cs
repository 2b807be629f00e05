namespace synchronizer.Db.SQLCE.Migrations
{
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.4.4")]
    public sealed partial class AddServiceDeskCommentSyncMode : IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(AddServiceDeskCommentSyncMode));
        
        string IMigrationMetadata.Id
        {
            get { return "202101071621350_AddServiceDeskCommentSyncMode"; }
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
