/*
 * Git repository model built from an id, a name and a project name. ProjectName returns an empty
 * string if Project is later set to null.
 */
namespace ZaldaLor.Synchronizer.Models.Git
{
   public class Repository
   {
      public Repository(string id, string name, string projectName)
      {
         Id = id;
         Name = name;
         Project = new Project { Name = projectName };
      }

      public string Id { get; set; }
      public string Name { get; set; }
      public Project Project { get; set; }
      public string ProjectName => Project == null? "" : Project.Name;
   }
}
