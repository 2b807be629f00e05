/*
 * Serves the filter settings of one profile over HTTP under api/profiles/{profileGuid}/filters.
 * GET returns the stored WIQL/JQL query filter, or, when none is stored, one derived from the
 * profile's older SynchronizationFilters, together with the fixed query parts GetFullQuery adds
 * and the Jira and TFS locations. POST tests each enabled query against its system, stops with 400
 * at the first failure, then stores the new filter, removes the older filters and answers 201.
 * POST test runs one query and reports its outcome in the body.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using log4net;
using ZaldaLor.Synchronizer.Connectors;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Queries;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Filters
{
    [RoutePrefix("api/profiles/{profileGuid:guid}/filters")]
    [ExceptionLoggingFilter]
    public class ProfileFiltersController : ApiController
    {
        private readonly IJiraService jiraService;
        private readonly ISyncProfileService syncProfileService;
        /// <summary>
        /// Used only on the legacy conversion path in GET.
        /// </summary>
        private readonly IJqlFilterTranslation jqlFilterTranslation;
        private readonly ITfsConnectorFactory tfsConnectorFactory;
        private readonly IConfigService configService;

        /// <summary>
        /// One static logger shared by all instances; the Debug lines trace each request's steps.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(ProfileFiltersController));

        public ProfileFiltersController(IJiraService jiraService, ISyncProfileService syncProfileService,
            ITfsConnectorFactory tfsConnectorFactory, IConfigService configService, IJqlFilterTranslation jqlFilterTranslation)
        {
            this.syncProfileService = syncProfileService ?? throw new ArgumentNullException(nameof(syncProfileService));
            this.jiraService = jiraService ?? throw new ArgumentNullException(nameof(jiraService));
            this.tfsConnectorFactory =
                tfsConnectorFactory ?? throw new ArgumentNullException(nameof(tfsConnectorFactory));
            this.configService = configService ?? throw new ArgumentNullException(nameof(configService));
            this.jqlFilterTranslation = jqlFilterTranslation;
        }

        [HttpGet]
        [Route]
        public IHttpActionResult GetSynchronizationFiltersData(Guid profileGuid,
            System.Threading.CancellationToken cancellationToken)
        {
            Log.Debug($"GetSynchronizationFiltersData for profile {profileGuid} started");
            var syncProfile = syncProfileService.Get(profileGuid);
            // A missing profile is answered with 400 and a message, not 404.
            if (syncProfile == null)
            {
                return BadRequest($"Synchronization profile with guid {profileGuid} not found");
            }

            // A connector is built per request from the profile; the project name it resolves is
            // needed for the WIQL appendix below.
            var connector = tfsConnectorFactory.CreateTfsConnector(new SynchronizationProfile(syncProfile), configService);
            var projectNames = connector.GetProjectsSource();
            var projectName = projectNames.GetProjectById(syncProfile.TfsProject).Name;
            Log.Debug("Got the project name " + projectName);

            SynchronizationQueryFilter synchronizationQueryFilter;
            // No stored query filter means the profile still uses the older filter list, so WIQL
            // and JQL are translated from it. Both flags are on exactly when that list has
            // entries: with zero filters both are off but the translated texts are still returned.
            // This object is only returned, not saved, so its Id keeps its default.
            if (syncProfile.SynchronizationQueryFilter == null)
            {
                Log.Debug("New filters not defined, attempting conversion to jql and wiql");
                var wiqlQuery = WiqlFilterTranslation.Process(syncProfile.SynchronizationFilters, syncProfile.TfsFilterMatching);
                var jqlQuery = jqlFilterTranslation.PrepareJql(syncProfile);
                synchronizationQueryFilter = new SynchronizationQueryFilter
                {
                    AzureFilteringEnabled = syncProfile.SynchronizationFilters.Count > 0,
                    JiraFilteringEnabled = syncProfile.SynchronizationFilters.Count > 0,
                    WiqlFilterText = wiqlQuery,
                    JqlFilterText = jqlQuery
                };
            }
            else
            {
                Log.Debug("Got new wiql and jql queries");
                synchronizationQueryFilter = syncProfile.SynchronizationQueryFilter;
            }

            // Running GetFullQuery with an empty user query leaves only the part built from the
            // profile and, for WIQL, the project name; the response carries it beside the filter
            // text.
            string wiqlAppendix = WiqlFilterTranslation.GetFullQuery(syncProfile, string.Empty, projectName);
            Log.Debug("Built wiql appendix: '" + wiqlAppendix + "'");
            // Filter text is logged only for an enabled side.
            if (synchronizationQueryFilter.AzureFilteringEnabled)
            {
                Log.Debug("Wiql query filter: " + synchronizationQueryFilter.WiqlFilterText);
            }

            string jqlAppendix = JqlQuery.GetFullQuery(syncProfile, string.Empty);
            Log.Debug("Built jql appendix: '" + jqlAppendix + "'");
            if (synchronizationQueryFilter.JiraFilteringEnabled)
            {
                Log.Debug("JQL query filter: " + synchronizationQueryFilter.JqlFilterText);
            }

            // azureProject carries the stored TfsProject value, not the name resolved above.
            ProfileFiltersResponseData profileFiltersResponseData = new ProfileFiltersResponseData
            {
                filtersSynchronization = new SynchronizationQueryFilterResponse(synchronizationQueryFilter),
                wiqlAppendix = wiqlAppendix,
                jqlAppendix = jqlAppendix,
                jiraUrl = syncProfile.JiraUrl,
                jiraProject = syncProfile.JiraProject,
                azureUrl = syncProfile.TfsUrl,
                azureProject = syncProfile.TfsProject
            };
            Log.Debug($"GetSynchronizationFiltersData for profile {profileGuid} finished");
            return Ok(profileFiltersResponseData);
        }

        [HttpPost]
        [Route]
        public async Task<IHttpActionResult> AddSynchronizationFilterAsync(
            Guid profileGuid,
            ProfileFiltersRequestData profileFilter)
        {
            Log.Debug($"AddSynchronizationFilterAsync for profile {profileGuid} started");
            var syncProfile = syncProfileService.Get(profileGuid);
            var connector = tfsConnectorFactory.CreateTfsConnector(new SynchronizationProfile(syncProfile), configService);

            // Only enabled queries are tested; a disabled side's text is stored without being
            // checked.
            if (profileFilter.azureFilteringEnabled)
            {
                Log.Debug("Testing WIQL");
                TestQueryResult wiqlQueryResult = await syncProfileService
                    .TestFilterQuery(syncProfile, profileFilter.wiqlFilterText, FilterQueryType.Wiql, connector, jiraService)
                    .ConfigureAwait(false);
                Log.Debug($"WIQL test result: {wiqlQueryResult.Success}");
                // WIQL is tested before JQL, so a failing WIQL returns 400 before JQL runs and
                // before anything is saved.
                if (!wiqlQueryResult.Success)
                {
                    return BadRequest(wiqlQueryResult.Reason);
                }
            }

            if (profileFilter.jiraFilteringEnabled)
            {
                Log.Debug("Testing JQL");
                TestQueryResult jqlQueryResult = await syncProfileService
                    .TestFilterQuery(syncProfile, profileFilter.jqlFilterText, FilterQueryType.Jql, connector, jiraService)
                    .ConfigureAwait(false);
                Log.Debug($"JQL test result: {jqlQueryResult.Success}");
                if (!jqlQueryResult.Success)
                {
                    return BadRequest(jqlQueryResult.Reason);
                }
            }

            // Order matters: the new filter is stored before the older filters are removed, so if
            // storing throws the profile keeps its older filters; after both succeed, GET takes
            // the stored-filter branch.
            var queryFilter = profileFilter.TransformToSynchronizationQueryFilter();
            var result = syncProfileService.SetSynchronizationQueryFilter(profileGuid, queryFilter);
            syncProfileService.RemoveAllSynchronizationFilters(profileGuid);
            Log.Info($"Sync profile: {profileGuid} updated with queries");
            if (profileFilter.azureFilteringEnabled)
            {
                Log.Info("WIQL filter was updated to: " + profileFilter.wiqlFilterText);
            }
            else
            {
                Log.Info("WIQL filter was disabled");
            }
            if (profileFilter.jiraFilteringEnabled)
            {
                Log.Info("JQL filter was updated to: " + profileFilter.jqlFilterText);
            }
            else
            {
                Log.Info("JQL filter was disabled");
            }
            // Location is the request path plus the stored filter's Id, and the body echoes the
            // stored filter.
            return Created(new Uri($"{Request.RequestUri.GetLeftPart(UriPartial.Path)}/{result.Id}"),
                new SynchronizationQueryFilterResponse(result));
        }

        /// <summary>
        /// A failing query is not an HTTP error here: the response is returned either way, with
        /// success false and the reason set.
        /// </summary>
        [HttpPost]
        [Route("test")]
        public async Task<TestQueryResponse> TestQueryAsync(Guid profileGuid, QueryFilterTestRequestData queryData)
        {
            Log.Debug($"TestQueryAsync for profile {profileGuid} started");
            var syncProfile = syncProfileService.Get(profileGuid);
            var connector = tfsConnectorFactory.CreateTfsConnector(new SynchronizationProfile(syncProfile), configService);
            // The query is tested as given; which system runs it depends on queryData.type.
            var result = await syncProfileService
                .TestFilterQuery(syncProfile, queryData.query, queryData.type, connector, jiraService).ConfigureAwait(false);
            Log.Debug($"TestQueryAsync finished with result: ${result.Success}");
            return new TestQueryResponse
            {
                reason = result.Reason,
                success = result.Success,
                total = result.Total,
                url = result.Url
            };
        }
    }
}
