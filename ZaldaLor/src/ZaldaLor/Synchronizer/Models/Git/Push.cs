/*
 * Git push model with an id, a date and its commits. Date is converted to UTC every time it is
 * set.
 */
using System;
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Models.Git
{
   public class Push
   {
      private DateTime _date;

#pragma warning disable CS8618 // Non-nullable property 'Date' must contain a value when exiting constructor. Consider declaring as nullable.
      public Push ()
#pragma warning restore CS8618 // Non-nullable property 'Date' must contain a value when exiting constructor. Consider declaring as nullable.
      {
      }

      public string PushId { get; set; }

      public DateTime Date
      {
         get { return _date; }
         // ToUniversalTime treats a value of Unspecified kind as local time, and leaves a value
         // already in UTC unchanged.
         set { _date = value.ToUniversalTime(); }
      }

      public IEnumerable<Commit> Commits { get; set; }
   }
}
