// vim: tabstop=2:softtabstop=2:shiftwidth=2:expandtab
namespace synchronizer.Db.SQLCE.Migrations
{
  using System;
  using System.CodeDom.Compiler;
  using System.Data.Entity.Migrations;
  
  [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
  public sealed class RemovedObsoleteGitHashColumns : DbMigration, System.Data.Entity.Migrations.Infrastructure.IMigrationMetadata
  {
    private readonly global::System.Resources.ResourceManager Resources = new global::System.Resources.ResourceManager(typeof(RemovedObsoleteGitHashColumns));
    
    string System.Data.Entity.Migrations.Infrastructure.IMigrationMetadata.Id
    {
      get { return "201709221324009_RemovedObsoleteGitHashColumns"; }
    }
    
    string System.Data.Entity.Migrations.Infrastructure.IMigrationMetadata.Source
    {
      get { return null; }
    }
    
    string System.Data.Entity.Migrations.Infrastructure.IMigrationMetadata.Target
    {
      get { return Resources.GetString("Target"); }
    }
    
    public override void Up()
    {
      DropColumn("dbo.TfsRepositories", "GitLatestKnownHash");
      DropColumn("dbo.TfsRepositories", "GitLatestKnownHashes");
      DropColumn("dbo.TfsRepositories", "GitStartHash");
    }
    
    public override void Down()
    {
      AddColumn("dbo.TfsRepositories", "GitStartHash", c => c.String(maxLength: 40));
      AddColumn("dbo.TfsRepositories", "GitLatestKnownHashes", c => c.String(maxLength: 4000));
      AddColumn("dbo.TfsRepositories", "GitLatestKnownHash", c => c.String(maxLength: 40));
    }
  }
}
