/*
 * Git project model with an id and a name. Repository builds one from just a project name, which
 * leaves Id null.
 */
namespace ZaldaLor.Synchronizer.Models.Git
{
   public class Project
   {
#pragma warning disable CS8618 // Non-nullable property 'Id' must contain a value when exiting constructor. Consider declaring as nullable.
      public Project ()
#pragma warning restore CS8618 // Non-nullable property 'Id' must contain a value when exiting constructor. Consider declaring as nullable.
      {
      }

      public string Id { get; set; }
      public string Name { get; set; }
   }
}
