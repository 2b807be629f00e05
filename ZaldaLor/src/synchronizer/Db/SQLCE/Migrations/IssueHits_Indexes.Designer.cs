namespace synchronizer.Db.SQLCE.Migrations {
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed partial class IssueHits_Indexes : IMigrationMetadata {
        
        private readonly ResourceManager Resources = new global::System.Resources.ResourceManager(typeof(IssueHits_Indexes));
        
        string IMigrationMetadata.Id {
            get { return "201708250948352_IssueHits_Indexes"; }
        }
        
        string IMigrationMetadata.Source {
            get { return null; }
        }
        
        string IMigrationMetadata.Target {
            get { return Resources.GetString("Target"); }
        }
    }
}
