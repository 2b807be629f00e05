/*
 * Committer model with a name and a date. Commit reads both, and falls back to defaults when the
 * committer itself is null.
 */
using System;

namespace ZaldaLor.Synchronizer.Models.Git
{
   public class Commiter
   {
#pragma warning disable CS8618 // Non-nullable property 'Name' must contain a value when exiting constructor. Consider declaring as nullable.
      public Commiter ()
#pragma warning restore CS8618 // Non-nullable property 'Name' must contain a value when exiting constructor. Consider declaring as nullable.
      {
      }

      public string Name { get; set; }
      public DateTime Date { get; set; }
   }
}
