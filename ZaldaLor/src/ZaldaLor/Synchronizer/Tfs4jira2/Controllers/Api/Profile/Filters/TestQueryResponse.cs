/*
 * Result of a query test as sent to the client, filled field by field from a TestQueryResult.
 */
namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Filters
{
    public class TestQueryResponse
    {
        public bool success { get; set; }

        public string url { get; set; }

        public int total { get; set; }

        public string reason { get; set; }
    }
}
