/*
 * One changed entry of a Git commit: the kind of change, typed with the Team Foundation version
 * control ChangeType, and the affected item.
 */
using Microsoft.TeamFoundation.VersionControl.Client;

namespace ZaldaLor.Synchronizer.Models.Git
{
   public class Change
   {
#pragma warning disable CS8618 // Non-nullable property 'ChangeType' must contain a value when exiting constructor. Consider declaring as nullable.
      public Change ()
#pragma warning restore CS8618 // Non-nullable property 'ChangeType' must contain a value when exiting constructor. Consider declaring as nullable.
      {
      }

      public ChangeType ChangeType { get; set; }
      public Item Item { get; set; }
   }
}
