/*
 * Generic holder pairing a count with a sequence of values. Count is set on its own and is not
 * computed from Value.
 */
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Models.Git
{
   public class ValueList<T>
   {
#pragma warning disable CS8618 // Non-nullable property 'Value' must contain a value when exiting constructor. Consider declaring as nullable.
      public ValueList ()
#pragma warning restore CS8618 // Non-nullable property 'Value' must contain a value when exiting constructor. Consider declaring as nullable.
      {
      }

      public int Count { get; set; }
      public IEnumerable<T> Value { get; set; }
   }
}
