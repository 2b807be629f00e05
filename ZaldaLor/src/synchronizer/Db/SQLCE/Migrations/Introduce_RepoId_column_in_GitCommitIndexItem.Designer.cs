namespace synchronizer.Db.SQLCE.Migrations {
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.4.4")]
    public sealed partial class Introduce_RepoId_column_in_GitCommitIndexItem : IMigrationMetadata {
        
        private readonly ResourceManager Resources = new global::System.Resources.ResourceManager(typeof(Introduce_RepoId_column_in_GitCommitIndexItem));
        
        string IMigrationMetadata.Id {
            get { return "202210191258535_Introduce_RepoId_column_in_GitCommitIndexItem"; }
        }
        
        string IMigrationMetadata.Source {
            get { return null; }
        }
        
        string IMigrationMetadata.Target {
            get { return Resources.GetString("Target"); }
        }
    }
}
