/*
 * Builds selectors that read Jira project data, each paired with a raw-data fetcher for one URL.
 * The single-project selectors all read /project/{key} with authentication from the profile and
 * read different values from that response. The project-list selector takes raw credentials and
 * picks a paged search endpoint for Jira Cloud or the plain project list otherwise.
 */
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Services.Selectors.Projects;
using ZaldaLor.Synchronizer.Services.Selectors.RawData;
using ZaldaLor.Synchronizer.Utils.Jira;

using System;
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Services.Selectors
{
    public class ProjectsSelectorFactory : IProjectsSelectorFactory
    {
        private readonly IAuthenticationFactory authenticationFactory;

        public ProjectsSelectorFactory(IAuthenticationFactory authenticationFactory)
        {
            this.authenticationFactory = authenticationFactory ?? throw new ArgumentNullException(nameof(authenticationFactory));
        }

        public ISelector<KeyValuePair<string, string>?> CreateJiraProjectSelector(SyncProfile syncProfile)
        {
            // Same URL as the type and type-key selectors below; only the selector that reads the
            // response differs.
            var uri = new Uri(syncProfile.JiraUrl + "/rest/api/latest/project/" + syncProfile.JiraProject);
            var auth = authenticationFactory.CreateAuthenticationForJira(syncProfile);
            return new JiraProjectSelector(new FetchRawJiraData(uri, auth));
        }

        /// <summary>
        /// Cloud uses project/search with a paging fetcher, while other instances return every
        /// project in one call; utcNowTicks sets the _ query value, so callers passing a fresh
        /// value get a distinct URL.
        /// </summary>
        public ISelector<IEnumerable<KeyValuePair<string, string>>> CreateJiraProjectsSelector(string url, string user, string password, bool isJiraCloud, long utcNowTicks)
        {
            var auth = authenticationFactory.Create(user, password);
            if (isJiraCloud)
            {
                var uri = new Uri($"{url}/rest/api/latest/project/search?_={utcNowTicks}");
                return new JiraPaginatedProjectsSelector(new FetchRawJiraDataFromJiraWithPaging(uri, auth));
            }
            else
            {
                var uri = new Uri($"{url}/rest/api/latest/project?_={utcNowTicks}");
                return new JiraProjectsSelector(new FetchRawJiraData(uri, auth));
            }
        }

        /// <summary>
        /// Takes a SynchronizationProfile rather than a SyncProfile, yet reads the same Jira URL,
        /// project and authentication.
        /// </summary>
        public ISelector<JiraProjectTypeKey> CreateJiraProjectTypeKeySelector(SynchronizationProfile syncProfile)
        {
            var uri = new Uri(syncProfile.JiraUrl + "/rest/api/latest/project/" + syncProfile.JiraProject);
            var auth = authenticationFactory.CreateAuthenticationForJira(syncProfile);
            return new JiraProjectTypeKeySelector(new FetchRawJiraData(uri, auth));
        }

        /// <summary>
        /// A third selector over the same project URL, reading the project type rather than its
        /// key.
        /// </summary>
        public ISelector<JiraProjectType> CreateJiraProjectTypeSelector(SyncProfile syncProfile)
        {
            var uri = new Uri(syncProfile.JiraUrl + "/rest/api/latest/project/" + syncProfile.JiraProject);
            var auth = authenticationFactory.CreateAuthenticationForJira(syncProfile);

            return new JiraProjectTypeSelector(new FetchRawJiraData(uri, auth));
        }
    }
}
