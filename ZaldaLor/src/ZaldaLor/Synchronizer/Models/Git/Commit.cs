/*
 * Git commit model whose derived properties cope with a missing committer or author. Names fall
 * back to empty strings and the commit date falls back to DateTime.MinValue when the committer is
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldaLor.Synchronizer.Models.Git
{
   public class Commit
   {
      public string CommitId;
      public string Comment;

#pragma warning disable CS8618 // Non-nullable property 'Commiter' must contain a value when exiting constructor. Consider declaring as nullable.
      public Commit ()
#pragma warning restore CS8618 // Non-nullable property 'Commiter' must contain a value when exiting constructor. Consider declaring as nullable.
      {
      }

      public Commiter? Committer { get; set; }
      public string CommitterName => Committer == null? "" : Committer.Name;
      public Author? Author { get; set; }
      public string AuthorName => this.Author == null? string.Empty : this.Author.Name;
      public Dictionary<string,int> ChangeCounts { get; set; }
      public IEnumerable<Change>? Changes { get; set; }
      public DateTime CommitDate => Committer == null? DateTime.MinValue : Committer.Date;
      /// <summary>
      /// Sums the counts across all keys, e.g. {"a": 2, "b": 3} gives 5. ChangeCounts must be
      /// assigned first, or reading this throws a NullReferenceException.
      /// </summary>
      public int ChangeCount => ChangeCounts.Values.Sum();
   }
}
