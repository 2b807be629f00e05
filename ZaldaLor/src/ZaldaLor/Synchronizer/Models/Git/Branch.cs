/*
 * Git branch model with a name, an object id and a URL. All three are plain settable strings that
 * stay null until assigned.
 */
namespace ZaldaLor.Synchronizer.Models.Git
{
   public class Branch
   {
#pragma warning disable CS8618 // Non-nullable property 'Name' must contain a value when exiting constructor. Consider declaring as nullable.
      public Branch ()
#pragma warning restore CS8618 // Non-nullable property 'Name' must contain a value when exiting constructor. Consider declaring as nullable.
      {
      }

      public string Name { get; set; }
      public string ObjectId { get; set; }
      public string Url { get; set; }
   }
}
