/*
 * A path in a Git tree, marked as a blob or a tree. The enum values 0 and 1 are set explicitly, so
 * stored or serialized numbers keep their meaning if members are reordered.
 */
namespace ZaldaLor.Synchronizer.Models.Git
{
   public class Item
   {
      public enum GitItemType
      {
         Blob = 0,
         Tree = 1
      }

#pragma warning disable CS8618 // Non-nullable property 'Path' must contain a value when exiting constructor. Consider declaring as nullable.
      public Item ()
#pragma warning restore CS8618 // Non-nullable property 'Path' must contain a value when exiting constructor. Consider declaring as nullable.
      {
      }

      public string Path { get; set; }
      public GitItemType Type { get; set; }
   }
}
