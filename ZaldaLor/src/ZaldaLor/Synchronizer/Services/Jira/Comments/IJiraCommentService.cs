using SynchronizationProfile = ZaldaLor.Synchronizer.Domain.SynchronizationProfile;
using System.Threading.Tasks;
using System.Threading;

namespace ZaldaLor.Synchronizer.Services.Jira.Comments
{
    /// <summary>
    /// Adds comments to Jira issues.
    /// </summary>
    public interface IJiraCommentService
    {
        /// <summary>
        /// Adds an HTML comment to a Jira issue.
        /// It should handle both JIRA v7 and v5 cloud and on-demand.
        /// </summary>
        Task<int> AddComment(
            string issueKey,
            string commentHtml,
            string suffix,
            SynchronizationProfile syncProfile,
            CancellationToken cancellationToken);
    }
}
