namespace synchronizer.Db.Firebird.Migrations {
    using System.Data.Entity.Migrations;
    
    public sealed partial class InitialCreate : DbMigration {
    }
}
