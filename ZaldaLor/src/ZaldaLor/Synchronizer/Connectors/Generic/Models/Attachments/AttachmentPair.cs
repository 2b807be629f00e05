/*
 * Pairs two long identifiers, one for the issue side and one for the work item side, as an IPair
 * of longs.
 */
namespace ZaldaLor.Synchronizer.Connectors.Generic.Models.Attachments
{
    public class AttachmentPair : IPair<long, long>
    {
        public long IssueFieldId { get; set; }
        public long WorkItemFieldId { get; set; }

        public AttachmentPair()
        {

        }

        /// <summary>
        /// jiraId becomes IssueFieldId and tfsId becomes WorkItemFieldId.
        /// </summary>
        public AttachmentPair(long jiraId, long tfsId)
        {
            IssueFieldId = jiraId;
            WorkItemFieldId = tfsId;
        }
    }
}
