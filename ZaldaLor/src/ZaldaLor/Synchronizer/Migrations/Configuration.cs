/*
 * Entity Framework migration settings for the synchronizer database context. Automatic migrations
 * are off, so schema changes need explicit migrations.
 */
using ZaldaLor.Synchronizer.Domain;
using System.Data.Entity;
using System.Data.Entity.Migrations;

namespace ZaldaLor.Synchronizer.Migrations
{
   internal sealed class Configuration : DbMigrationsConfiguration<ZaldaLor.Synchronizer.Domain.SynchronizerDbContext>
   {
      public Configuration()
      {
         AutomaticMigrationsEnabled = false;
      }
   }
}
