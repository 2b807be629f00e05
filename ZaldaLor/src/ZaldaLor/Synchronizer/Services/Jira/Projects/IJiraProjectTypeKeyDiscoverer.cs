/*
 * Declares synchronous discovery of the Jira project type key for the project configured in a
 * synchronization profile.
 */
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Queries;
using ZaldaLor.Synchronizer.Utils.Jira;
using SynchronizationProfile = ZaldaLor.Synchronizer.Domain.SynchronizationProfile;

namespace ZaldaLor.Synchronizer.Services.Jira.Projects
{
    public interface IJiraProjectTypeKeyDiscoverer
    {
        JiraProjectTypeKey DiscoverProjectType(SynchronizationProfile syncProfile);
    }
}
