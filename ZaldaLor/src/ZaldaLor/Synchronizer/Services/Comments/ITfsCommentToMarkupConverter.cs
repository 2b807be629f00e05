/*
 * Declares an asynchronous conversion of one TFS comment into markup text, given the work item it
 * belongs to, the paired Jira issue and the current synchronization context.
 */
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Comments;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Services.Comments
{
    public interface ITfsCommentToMarkupConverter
    {
        Task<string> Convert(
            Comment tfsComment,
            IItem workItem,
            IJiraIssue jiraIssue,
            SynchronizationContext context);
    }
}
