/*
 * Pairs two long comment identifiers, one for the issue side and one for the work item side, as an
 * IPair of longs.
 */
namespace ZaldaLor.Synchronizer.Connectors.Generic.Models.Comments
{
    public class CommentPair : IPair<long, long>
    {
        public long IssueFieldId { get; set; }
        public long WorkItemFieldId { get; set; }

        public CommentPair()
        {

        }

        public CommentPair(long jiraId, long tfsId)
        {
            IssueFieldId = jiraId;
            WorkItemFieldId = tfsId;
        }
    }
}
