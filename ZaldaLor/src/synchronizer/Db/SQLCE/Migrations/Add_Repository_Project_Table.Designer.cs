namespace synchronizer.Db.SQLCE.Migrations {
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.4.4")]
    public sealed partial class Add_Repository_Project_Table : IMigrationMetadata {
        
        private readonly ResourceManager Resources = new global::System.Resources.ResourceManager(typeof(Add_Repository_Project_Table));
        
        string IMigrationMetadata.Id {
            get { return "202210251008014_Add_Repository_Project_Table"; }
        }
        
        string IMigrationMetadata.Source {
            get { return null; }
        }
        
        string IMigrationMetadata.Target {
            get { return Resources.GetString("Target"); }
        }
    }
}
