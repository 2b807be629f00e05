/*
 * Body of the query test request: the query text and the query language to run it as.
 */
using ZaldaLor.Synchronizer.Models;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Filters
{
    public class QueryFilterTestRequestData
    {
        public FilterQueryType type { get; set; }
        public string query { get; set; }
    }
}
