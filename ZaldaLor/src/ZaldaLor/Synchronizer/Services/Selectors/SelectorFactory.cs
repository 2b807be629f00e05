/*
 * Builds the Jira selectors by pairing an endpoint URI with a parser. Each create method picks the
 * URI from the profile, mostly by OnDemandJira (cloud when true, server when false). It then wraps
 * the URI and authentication from authenticationFactory into a raw-data fetcher and gives that
 * fetcher to the selector that reads that response shape. Sprint selectors take two steps: a board
 * selector runs first, then one sprint selector is yielded per returned board. Create-meta
 * selectors are delegated whole to createMetaSelectorFactory.
 */
using System;
using System.Collections.Generic;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Services.Jira.Meta;
using ZaldaLor.Synchronizer.Services.Selectors.Boards.Cloud;
using ZaldaLor.Synchronizer.Services.Selectors.Boards.Server;
using ZaldaLor.Synchronizer.Services.Selectors.Issue;
using ZaldaLor.Synchronizer.Services.Selectors.Links;
using ZaldaLor.Synchronizer.Services.Selectors.Meta;
using ZaldaLor.Synchronizer.Services.Selectors.Meta.Cloud;
using ZaldaLor.Synchronizer.Services.Selectors.Meta.Server;
using ZaldaLor.Synchronizer.Services.Selectors.RawData;
using ZaldaLor.Synchronizer.Services.Selectors.Sprints.Cloud;
using ZaldaLor.Synchronizer.Services.Selectors.Sprints.Server;
using ZaldaLor.Synchronizer.Tfs4jira2.Models.Jira;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira;
using ZaldaLor.Synchronizer.Utils.Jira;

namespace ZaldaLor.Synchronizer.Services.Selectors
{
    /// <summary>
    /// Creates selectors
    /// </summary>
    public class SelectorFactory : ISelectorFactory
    {
        /// <summary>
        /// Supplies credentials for every fetcher built here, either from a profile or from an
        /// explicit user and password.
        /// </summary>
        private readonly IAuthenticationFactory authenticationFactory;
        /// <summary>
        /// Receives both create-meta requests unchanged; this class builds none of those selectors
        /// itself.
        /// </summary>
        private readonly CreateMetaSelectorFactory createMetaSelectorFactory;

        /// <summary>
        /// Object constructor
        /// </summary>
        /// <param name="authenticationFactory">Authentication factory</param>
        /// <param name="createMetaSelectorFactory">Create meta selector factory</param>
        public SelectorFactory(IAuthenticationFactory authenticationFactory, CreateMetaSelectorFactory createMetaSelectorFactory)
        {
            this.authenticationFactory = authenticationFactory ?? throw new ArgumentNullException(nameof(authenticationFactory));
            this.createMetaSelectorFactory = createMetaSelectorFactory ?? throw new ArgumentNullException(nameof(createMetaSelectorFactory));
        }

        /// <summary>
        /// Creates field meta selectors
        /// </summary>
        /// <param name="syncProfile">Sync profile</param>
        /// <returns>Pairs of field meta selectors. The key is a Jira field name and the value is a field meta selector.</returns>
        public IEnumerable<KeyValuePair<string, ISelector<JiraFieldMeta>>> CreateFieldMetaSelectors(SyncProfile syncProfile)
        {
            // This method is an iterator, so each selector, with its fetcher and authentication,
            // is created only when the caller reaches its pair. The three keys always come in this
            // order.
            yield return new KeyValuePair<string, ISelector<JiraFieldMeta>>("###TFS4JIRA###.JIRA.Status", CreateJiraStatusSelector(syncProfile));
            yield return new KeyValuePair<string, ISelector<JiraFieldMeta>>("issuetype", CreateJiraIssueTypeSelector(syncProfile));
            yield return new KeyValuePair<string, ISelector<JiraFieldMeta>>("###TFS4JIRA###.JIRA.subtask.issuetype", CreateJiraSubtaskIssueTypeSelector(syncProfile));
        }

        /// <summary>
        /// Creates sprint selectors
        /// </summary>
        /// <param name="syncProfile">Sync profile</param>
        /// <returns>Sprint selectors, one for each board.</returns>
        public IEnumerable<ISelector<IEnumerable<JiraGreenHopperSprint>>> CreateSprintSelectors(SyncProfile syncProfile)
        {
            // Both helpers use yield, so this only returns an iterator. The board selector runs
            // when the caller starts enumerating, and again on every new enumeration.
            if (!syncProfile.OnDemandJira)
            {
                return CreateJiraServerSprintSelector(syncProfile);
            }
            else
            {
                return CreateJiraCloudSprintSelector(syncProfile);
            }
        }

        /// <summary>
        /// Creates a selector for the Jira statuses.
        /// </summary>
        /// <param name="syncProfile">Synchronization profile</param>
        /// <returns>Selector</returns>
        public ISelector<JiraFieldMeta> CreateJiraStatusSelector(SyncProfile syncProfile)
        {
            // Jira On Demand
            var jiraStatusesUri = syncProfile.OnDemandJira ? new Uri(syncProfile.JiraUrl + "/rest/api/latest/project/" + syncProfile.JiraProject + "/statuses") :
                // Jira Server
                new Uri(syncProfile.JiraUrl + "/rest/api/latest/status");

            // Cloud reads the statuses of the profile's project, for example JiraUrl plus
            // /rest/api/latest/project/P/statuses for project P. Server reads the global status
            // list instead.
            IFetchRawJiraData fetchRawJiraData = FetchRawDataFromEndpoint(jiraStatusesUri, syncProfile);

            // The parser must match the endpoint chosen above, so the same OnDemandJira test picks
            // it. The cast gives both branches of the conditional one common type.
            return syncProfile.OnDemandJira
                ? (ISelector<JiraFieldMeta>)new JiraCloudStatusSelector(fetchRawJiraData)
                : new JiraServerStatusSelector(fetchRawJiraData);
        }

        /// <summary>
        /// Takes a SynchronizationProfile rather than a SyncProfile, so the matching
        /// FetchRawDataFromEndpoint overload supplies the authentication.
        /// </summary>
        public ISelector<Newtonsoft.Json.Linq.JToken> CreateJiraIssueSelector(string issueKey, SynchronizationProfile syncProfile, long utcNowTicks)
        {
            // The request expands rendered fields and the changelog. utcNowTicks is appended as
            // the _ parameter, so ticks 100 and 101 give two different URIs.
            var uri = new Uri($"{syncProfile.JiraUrl}/rest/api/latest/issue/{issueKey}?expand=renderedFields,changelog&_={utcNowTicks}");

            return new JiraIssueSelector(FetchRawDataFromEndpoint(uri, syncProfile));
        }

        public ISelector<Synchronizer.Connectors.Generic.Models.IRemoteLinkCollection> CreateIssueRemoteLinksSelector(string issueKey, SyncProfile syncProfile, long utcNowTicks)
        {
            // Uses the same tick parameter as the issue request, on the issue's remotelink path.
            // IssueRemoteLinksSelector reads the response as an array.
            var uri = new Uri($"{syncProfile.JiraUrl}/rest/api/latest/issue/{issueKey}/remotelink?changelog&_={utcNowTicks}");
            return new IssueRemoteLinksSelector(FetchRawDataFromEndpoint(uri, syncProfile));
        }

        public ISelector<IList<JiraSource.JiraLinkTypeWithLabels>> CreateIssueLinksSelector(SynchronizationProfile syncProfile)
        {
            // Link types are global, so only the base URL is needed and no project or issue key
            // appears.
            var uri = new Uri(syncProfile.JiraUrl + "/rest/api/latest/issueLinkType");
            return new IssueLinksSelector(FetchRawDataFromEndpoint(uri, syncProfile));
        }

        /// <summary>
        /// Fetch the edit metadata for given issue.
        /// </summary>
        /// <param name="url">Jira url</param>
        /// <param name="user">Username</param>
        /// <param name="password">Password</param>
        /// <param name="issueKey">Issue key</param>
        /// <returns>A selector for the metadata</returns>
        public ISelector<IReadOnlyDictionary<string, JiraFieldEditMeta>> CreateJiraEditMetaSelector(string url, string user, string password, string issueKey)
        {
            // Credentials come from the arguments instead of a profile, and the URI uses the
            // version 2 REST path rather than latest.
            var authentication = this.authenticationFactory.Create(user, password, null);
            return new JiraEditMetaSelector(new FetchRawJiraData(new Uri(url + "/rest/api/2/issue/" + issueKey + "/editmeta"), authentication));
        }

        public ISelector<JiraCreateMeta> CreateJiraCreateMetaSelector(string url, string user, string password, string projectKey, bool onDemand)
        {
            // Both overloads forward their arguments unchanged to createMetaSelectorFactory.
            return this.createMetaSelectorFactory.CreateJiraCreateMetaSelector(url, user, password, projectKey, onDemand);
        }

        public ISelector<JiraCreateMeta> CreateJiraCreateMetaSelector(SyncProfile syncProfile)
        {
            return this.createMetaSelectorFactory.CreateJiraCreateMetaSelector(syncProfile);
        }

        /// <summary>
        /// Creates a selector for the Jira issue types.
        /// </summary>
        /// <param name="syncProfile">Synchronization profile</param>
        /// <returns>Selector</returns>
        private ISelector<JiraFieldMeta> CreateJiraIssueTypeSelector(SyncProfile syncProfile)
        {
            // Cloud and server differ in both endpoint and parser. FetchIssueTypeRawData picks the
            // endpoint, and the same OnDemandJira test picks the matching parser.
            var rawData = FetchIssueTypeRawData(syncProfile);

            return syncProfile.OnDemandJira
                ? (ISelector<JiraFieldMeta>)new JiraCloudIssueTypesSelector(rawData)
                : new JiraServerIssueTypesSelector(rawData);
        }

        /// <summary>
        /// Creates a selector for the Jira subtask issue types.
        /// </summary>
        /// <param name="syncProfile">Synchronization profile</param>
        /// <returns>Selector</returns>
        private ISelector<JiraFieldMeta> CreateJiraSubtaskIssueTypeSelector(SyncProfile syncProfile)
        {
            // A new fetcher for the same endpoint is built here, so this selector and the issue
            // type selector never share a fetcher instance.
            var rawData = FetchIssueTypeRawData(syncProfile);
            return syncProfile.OnDemandJira
                ? (ISelector<JiraFieldMeta>)new JiraCloudSubtaskIssueTypesSelector(rawData)
                : new JiraServerSubtaskIssueTypesSelector(rawData);
        }

        /// <summary>
        /// Fetched raw data from the issue type endpoint.
        /// </summary>
        /// <param name="syncProfile">Synchronization profile</param>
        /// <returns>Raw issue type data</returns>
        private IFetchRawJiraData FetchIssueTypeRawData(SyncProfile syncProfile)
        {
            // On Demand Jira
            var issueTypesUri = syncProfile.OnDemandJira ? new Uri(syncProfile.JiraUrl + "/rest/api/latest/project/" + syncProfile.JiraProject) :
                // Jira Server
                new Uri(syncProfile.JiraUrl + "/rest/api/latest/issuetype");

            // Cloud reads the profile's project resource, ending in /rest/api/latest/project/P for
            // project P. Server reads the global issue type list.
            return FetchRawDataFromEndpoint(issueTypesUri, syncProfile);
        }

        private ISelector<IEnumerable<JiraGreenHopperBoard>> CreateJiraCloudBoardSelector(SyncProfile syncProfile)
        {
            IFetchRawJiraData fetchRawJiraData;
            // Next-gen projects list boards of type simple, and every other project type lists
            // scrum boards. No other board type is requested.
            if (syncProfile.JiraProjectType == JiraProjectType.NextGen)
            {
                var firstPageUri = new Uri($"{syncProfile.JiraUrl}/rest/agile/1.0/board?type=simple");
                // Agile board lists come in pages, so the paging fetcher is used, and
                // JiraCloudBoardSelector reads one child per page.
                fetchRawJiraData = FetchRawDataFromAgileEndpointWithPaging(firstPageUri, syncProfile);
            }
            else
            {
                var boardUri = new Uri($"{syncProfile.JiraUrl}/rest/agile/1.0/board?type=scrum");
                fetchRawJiraData = FetchRawDataFromAgileEndpointWithPaging(boardUri, syncProfile);
            }

            return new JiraCloudBoardSelector(fetchRawJiraData);
        }

        private ISelector<IEnumerable<JiraGreenHopperBoard>> CreateJiraServerBoardSelector(SyncProfile syncProfile)
        {
            // Server boards come from one unpaged greenhopper rapidview response, which
            // JiraServerBoardSelector reads through its "views" array.
            var uri = new Uri(syncProfile.JiraUrl + "/rest/greenhopper/1.0/rapidview");

            return new JiraServerBoardSelector(FetchRawDataFromEndpoint(uri, syncProfile));
        }

        private IEnumerable<ISelector<IEnumerable<JiraGreenHopperSprint>>> CreateJiraCloudSprintSelector(SyncProfile syncProfile)
        {
            // All boards are fetched before the first sprint selector is yielded. If parsing
            // fails, the board selector only logs it, so a shorter or empty board list gives fewer
            // sprint selectors.
            IEnumerable<JiraGreenHopperBoard> boards = CreateJiraCloudBoardSelector(syncProfile).Select();

            foreach (var board in boards)
            {
                // Each board gets its own paged sprint endpoint, for example board 7 gives
                // .../rest/agile/1.0/board/7/sprint. The board is passed on so its sprints carry
                // its name.
                var uri = new Uri($"{syncProfile.JiraUrl}/rest/agile/1.0/board/{board.Id}/sprint");
                IFetchRawJiraData fetchRawJiraData = FetchRawDataFromAgileEndpointWithPaging(uri, syncProfile);

                yield return new JiraCloudSprintSelector(fetchRawJiraData, board);
            }
        }

        private IEnumerable<ISelector<IEnumerable<JiraGreenHopperSprint>>> CreateJiraServerSprintSelector(SyncProfile syncProfile)
        {
            // As in the cloud path, boards are fetched once per enumeration of this iterator,
            // before any sprint selector is yielded.
            IEnumerable<JiraGreenHopperBoard> boards = CreateJiraServerBoardSelector(syncProfile).Select();

            foreach (var board in boards)
            {
                // The two flags add historic and future sprints to the board's sprints, all in one
                // unpaged call.
                var uri = new Uri($"{syncProfile.JiraUrl}/rest/greenhopper/1.0/sprintquery/{board.Id}?includeHistoricSprints=true&includeFutureSprints=true");
                IFetchRawJiraData fetchRawJiraData = FetchRawDataFromEndpoint(uri, syncProfile);

                yield return new JiraServerSprintSelector(fetchRawJiraData, board);
            }
        }

        private IFetchRawJiraData FetchRawDataFromEndpoint(Uri endpoint, SyncProfile syncProfile)
        {
            // A new authentication object is made for every fetcher; this class caches nothing
            // between calls.
            IAuthentication authentication = this.authenticationFactory.CreateAuthenticationForJira(syncProfile);

            return new FetchRawJiraData(endpoint, authentication);
        }

        private IFetchRawJiraData FetchRawDataFromEndpoint(Uri endpoint, SynchronizationProfile syncProfile)
        {
            IAuthentication authentication = this.authenticationFactory.CreateAuthenticationForJira(syncProfile);

            return new FetchRawJiraData(endpoint, authentication);
        }

        private IFetchRawJiraData FetchRawDataFromAgileEndpointWithPaging(Uri endpoint, SyncProfile syncProfile)
        {
            IAuthentication authentication = this.authenticationFactory.CreateAuthenticationForJira(syncProfile);

            // The cloud board and sprint selectors walk this fetcher's result as one child per
            // page.
            return new FetchRawJiraDataWithPagingForAgileApi(endpoint, authentication, null, null);
        }
    }
}
