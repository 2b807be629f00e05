/*
 * Picks which Jira "create meta" endpoint a JiraCreateMetaSelector reads from. Cloud instances,
 * and servers whose major version is 9 or higher, get the per-project issuetypes endpoint; older
 * servers get the createmeta query endpoint with fields expanded. One overload takes raw
 * credentials and checks the version with IJiraVersion. The other takes a SyncProfile and uses
 * IAuthenticationFactory and IVersionDiscover. A failed version check is logged and rethrown, so
 * no selector is returned.
 */
using System;

using log4net;

using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Services.Selectors.Meta;
using ZaldaLor.Synchronizer.Services.Selectors.RawData;
using ZaldaLor.Synchronizer.Tfs4jira2.Models.Jira;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.DiscoverVersion;

using IAuthentication = ZaldaLor.Synchronizer.Common.Http.IAuthentication;

namespace ZaldaLor.Synchronizer.Services.Selectors
{ public class CreateMetaSelectorFactory
    {
        /// <summary>
        /// All five dependencies are required; the constructor throws ArgumentNullException for any
        /// null one.
        /// </summary>
        private readonly IAuthenticationFactory authenticationFactory;
        private readonly IVersionDiscover versionDiscover;
        private readonly IJiraVersion jiraVersion;
        private readonly IFetchRawJiraDataFactory fetchRawJiraDataFactory;
        private readonly IJsonServiceWrapper jsonServiceWrapper;
        private static readonly ILog Log = LogManager.GetLogger(typeof(CreateMetaSelectorFactory));
        public CreateMetaSelectorFactory(
            IAuthenticationFactory authenticationFactory,
            IVersionDiscover versionDiscover,
            IJiraVersion jiraVersion,
            IFetchRawJiraDataFactory fetchRawJiraDataFactory,
            IJsonServiceWrapper jsonServiceWrapper)
        {
            this.authenticationFactory = authenticationFactory ?? throw new ArgumentNullException(nameof(authenticationFactory));
            this.versionDiscover = versionDiscover ?? throw new ArgumentNullException(nameof(versionDiscover));
            this.jiraVersion = jiraVersion ?? throw new ArgumentNullException(nameof(jiraVersion));
            this.fetchRawJiraDataFactory = fetchRawJiraDataFactory ?? throw new ArgumentNullException(nameof(fetchRawJiraDataFactory));
            this.jsonServiceWrapper = jsonServiceWrapper ?? throw new ArgumentNullException(nameof(jsonServiceWrapper));
        }
        /// <summary>
        /// Builds basic auth from the credentials directly rather than through the authentication
        /// factory, and onDemand is passed on only to the new-style selector.
        /// </summary>
        public ISelector<JiraCreateMeta> CreateJiraCreateMetaSelector(string url, string user, string password, string projectKey, bool onDemand)
        {
            IAuthentication authentication = BasicAuth.Create(user, password);
            // Because of the short-circuit, cloud instances never query the Jira version, so that
            // path makes no version call.
            bool result = onDemand || IsJiraVersionAtLeastNine(url, authentication);
            return result ? ReturnNewMetaSelector(url, projectKey, authentication, onDemand) : ReturnClassicMetaSelector(url, projectKey, authentication);
        }
        public ISelector<JiraCreateMeta> CreateJiraCreateMetaSelector(SyncProfile syncProfile)
        {
            IAuthentication authentication = authenticationFactory.CreateAuthenticationForJira(syncProfile);
            // Same rule as the credentials overload: a cloud profile skips the version lookup.
            bool result = syncProfile.OnDemandJira || IsJiraVersionAtLeastNine(syncProfile);
            return result ? ReturnNewMetaSelector(syncProfile.JiraUrl, syncProfile.JiraProject, authentication, syncProfile.OnDemandJira) : ReturnClassicMetaSelector(syncProfile.JiraUrl, syncProfile.JiraProject, authentication);
        }

        
        /// <summary>
        /// Any failure, including VersionDetectionError or a parse error from the version helper,
        /// is logged and rethrown with its original stack.
        /// </summary>
        private bool IsJiraVersionAtLeastNine(SyncProfile syncProfile)
        {
            try
            {
                var version = versionDiscover.FetchJiraVersion(syncProfile);
                return this.IsJiraVersionAtLeastNine(version);
            }
            catch (Exception ex)
            {
                Log.Error("We weren't able to detect Jira version. If problem persist, please contact support", ex);
                throw;
            }
        }

        private bool IsJiraVersionAtLeastNine(string url, IAuthentication auth)
        {
            try
            {
                var version = jiraVersion.Version(url, false, auth);
                return this.IsJiraVersionAtLeastNine(version);
            }
            catch (Exception ex)
            {
                Log.Error("We weren't able to detect Jira version. If problem persist, please contact support", ex);
                throw;
            }
        }

        /// <summary>
        /// Invalid version data throws VersionDetectionError instead of falling back to either
        /// endpoint.
        /// </summary>
        private bool IsJiraVersionAtLeastNine(SoftwareVersion version)
        {
            if (!version.IsValid())
            {
                throw new VersionDetectionError("Version of Jira could not be specified!");
            }
            // Only the major part counts: "9.4.2" gives 9, so it is new; "8.20.1" gives 8, so it
            // is classic. A non-numeric first part makes int.Parse throw.
            return int.Parse(version.Version.Split('.')[0]) >= 9;
        }
        
        private ISelector<JiraCreateMeta> ReturnClassicMetaSelector(string url, string projectKey, IAuthentication authentication)
        {
            // Older servers answer createmeta for the project key, with issue types and their
            // fields expanded in one response.
            var uri = new Uri(url + $"/rest/api/latest/issue/createmeta?projectKeys={projectKey}&expand=projects.issuetypes.fields");
            return new JiraCreateMetaSelector(fetchRawJiraDataFactory.CreateFetchRawJiraData(uri, authentication));
        }
        private ISelector<JiraCreateMeta> ReturnNewMetaSelector(string url, string projectKey, IAuthentication authentication, bool jiraCloud)
        {
            // The newer endpoint lists issue types under the project path; the raw-data fetcher
            // gets the JSON wrapper and cloud flag to build the meta from it.
            var uri = new Uri(url + $"/rest/api/latest/issue/createmeta/{projectKey}/issuetypes");
            return new JiraCreateMetaSelector(fetchRawJiraDataFactory.CreateRawJiraFromNewCreateMeta(uri, authentication, jsonServiceWrapper, jiraCloud));
        }
    }
}
