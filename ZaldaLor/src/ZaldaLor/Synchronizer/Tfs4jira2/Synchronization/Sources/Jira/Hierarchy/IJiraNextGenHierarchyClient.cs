/*
 * Contract for asynchronously fetching a project's hierarchy as raw JSON, for a given
 * synchronization profile.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Domain;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira.Hierarchy
{
    public interface IJiraNextGenHierarchyClient
    {
        Task<JContainer> GetProjectHierarchyAsync(SynchronizationProfile syncProfile);
    }
}
