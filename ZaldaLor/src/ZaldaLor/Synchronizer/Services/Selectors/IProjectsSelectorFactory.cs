/*
 * Declares factories for selectors that read Jira project data. They return either all projects
 * from raw connection details, or the profile's project, its type and its type key.
 */
using System.Collections.Generic;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Utils.Jira;
using SynchronizationProfile = ZaldaLor.Synchronizer.Domain.SynchronizationProfile;

namespace ZaldaLor.Synchronizer.Services.Selectors
{
    public interface IProjectsSelectorFactory
    {
        ISelector<IEnumerable<KeyValuePair<string, string>>> CreateJiraProjectsSelector(string url, string user,
            string password, bool isJiraCloud, long utcNowTicks);

        /// <summary>
        /// The result type is a nullable pair, so selecting a profile's project may yield null.
        /// </summary>
        ISelector<KeyValuePair<string, string>?> CreateJiraProjectSelector(SyncProfile syncProfile);

        ISelector<JiraProjectType> CreateJiraProjectTypeSelector(SyncProfile syncProfile);
        
        ISelector<JiraProjectTypeKey> CreateJiraProjectTypeKeySelector(SynchronizationProfile syncProfile);
    }
}
