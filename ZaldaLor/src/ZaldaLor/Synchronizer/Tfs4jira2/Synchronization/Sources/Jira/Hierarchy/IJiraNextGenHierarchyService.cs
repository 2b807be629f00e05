/*
 * Contract for asynchronously deciding whether a raw JSON issue is an epic under a synchronization
 * profile.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Domain;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira.Hierarchy
{
    public interface IJiraNextGenHierarchyService
    {
        Task<bool> IsIssueAnEpicAsync(SynchronizationProfile synchronizationProfile, JToken issue);
    }
}
