/*
 * Git author model holding only a name. The parameterless constructor leaves Name null until a
 * caller or deserializer sets it.
 */
namespace ZaldaLor.Synchronizer.Models.Git
{
   public class Author
   {
#pragma warning disable CS8618 // Non-nullable property 'Name' must contain a value when exiting constructor. Consider declaring as nullable.
      public Author ()
#pragma warning restore CS8618 // Non-nullable property 'Name' must contain a value when exiting constructor. Consider declaring as nullable.
      {
      }

      public string Name { get; set; }
   }
}
