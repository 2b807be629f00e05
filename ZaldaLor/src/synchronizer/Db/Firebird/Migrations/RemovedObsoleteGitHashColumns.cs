namespace synchronizer.Db.Firebird.Migrations {
    using System;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed class RemovedObsoleteGitHashColumns : DbMigration, IMigrationMetadata {
        private readonly ResourceManager Resources = new ResourceManager(typeof(RemovedObsoleteGitHashColumns));

        public override void Up() {
            DropColumn("dbo.TfsRepositories", "GitLatestKnownHash");
            DropColumn("dbo.TfsRepositories", "GitLatestKnownHashes");
            DropColumn("dbo.TfsRepositories", "GitStartHash");
        }

        public override void Down() {
            AddColumn("dbo.TfsRepositories", "GitStartHash", c => c.String(maxLength: 40));
            AddColumn("dbo.TfsRepositories", "GitLatestKnownHashes", c => c.String(maxLength: 4000));
            AddColumn("dbo.TfsRepositories", "GitLatestKnownHash", c => c.String(maxLength: 40));
        }

        string IMigrationMetadata.Id {
            get { return "201709221328277_RemovedObsoleteGitHashColumns"; }
        }

        string IMigrationMetadata.Source {
            get { return null; }
        }

        string IMigrationMetadata.Target {
            get { return Resources.GetString("Target"); }
        }
    }
}
