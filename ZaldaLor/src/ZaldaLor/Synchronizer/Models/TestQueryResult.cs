/*
 * Outcome of a test query. The factory methods build either a success with a URL and a total, or a
 * failure with a reason. Each one fills the fields it does not use with empty strings or zero, so
 * only a null reason passed to Failed leaves a null.
 */
namespace ZaldaLor.Synchronizer.Models
{
   public class TestQueryResult
   {
#pragma warning disable CS8618 // Non-nullable property 'Url' must contain a value when exiting constructor. Consider declaring as nullable.
      public TestQueryResult ()
#pragma warning restore CS8618 // Non-nullable property 'Url' must contain a value when exiting constructor. Consider declaring as nullable.
      {
      }

      public bool Success { get; set; }
      public string? Url { get; set; }
      public int Total { get; set; }
      public string? Reason { get; set; }

      public static TestQueryResult Successful ( string Url, int Total )
      {
         return  new TestQueryResult { Success = true, Url = Url, Total = Total, Reason = "" };
      }

#nullable enable
      public static TestQueryResult Failed(string? Reason)
      {
         return  new TestQueryResult { Success = false, Reason = Reason, Url = "", Total = 0 };
      }
#nullable disable
   }
}
