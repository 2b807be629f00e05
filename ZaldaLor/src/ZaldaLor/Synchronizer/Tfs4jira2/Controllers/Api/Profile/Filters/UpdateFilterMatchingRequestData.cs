/*
 * Request body pairing a FilterMatching value with a FilterType; it holds data only.
 */
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Filters
{
    public class UpdateFilterMatchingRequestData
    {
        public FilterMatching FilterMatching { get; set; }
        public FilterType FilterType { get; set; }
    }
}
