/*
 * Declares choosing the Jira comment service to use for a given synchronization profile.
 */
using SynchronizationProfile = ZaldaLor.Synchronizer.Domain.SynchronizationProfile;

namespace ZaldaLor.Synchronizer.Services.Jira.Comments
{
    public interface IJiraCommentServiceProvider
    {
        IJiraCommentService GetJiraCommentService(SynchronizationProfile synchronizationProfile);
    }
}
