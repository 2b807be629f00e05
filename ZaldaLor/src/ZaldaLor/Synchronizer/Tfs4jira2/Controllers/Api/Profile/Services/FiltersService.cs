/*
 * Replaces a sync profile's synchronization filters with a query filter from an API request.
 * SetUpInProfile always clears the stored filters first. When a filter is supplied, it is mapped
 * to the internal form and tested through a TFS connector. The WIQL text is tested when
 * AzureFilteringEnabled is set, and the JQL text when JiraFilteringEnabled is set. The mapped
 * filter is saved only if every enabled test succeeds.
 */
using ZaldaLor.Synchronizer.Connectors;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Db;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers;
using Synchronizer.WebApi.Contracts;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Services
{
    public class FiltersService : IFiltersService
    {
        private readonly ISyncProfileService syncProfileService;
        private readonly IFiltersMapper filtersMapper;
        private readonly IFilterQueryTestService filterQueryTestService;
        private readonly ITfsConnectorFactory tfsConnectorFactory;
        private readonly IConfigService configService;

        public FiltersService(ISyncProfileService syncProfileService,
                           IFiltersMapper filtersMapper,
                           IFilterQueryTestService filterQueryTestService,
                           ITfsConnectorFactory tfsConnectorFactory,
                           IConfigService configService)
        {
            this.syncProfileService = syncProfileService;
            this.filtersMapper = filtersMapper;
            this.filterQueryTestService = filterQueryTestService;
            this.tfsConnectorFactory = tfsConnectorFactory;
            this.configService = configService;
        }

        public void SetUpInProfile(SyncProfile syncProfile, QueryFilter queryFilter)
        {
            Clear(syncProfile);
            // The cast to object forces a reference null check, bypassing any equality operator
            // QueryFilter may define.
            if ((object)queryFilter != null)
            {
                SetUpQueryFilterInProfile(syncProfile, queryFilter);
            }
        }

        private void SetUpQueryFilterInProfile(SyncProfile syncProfile, QueryFilter queryFilter)
        {
            // Mapping happens before testing, so an exception during mapping also prevents the
            // save.
            var filterQuery = filtersMapper.TransformToSynchronizationQueryFilter(syncProfile, queryFilter);

            ITfsConnector tfsConnector = tfsConnectorFactory.CreateTfsConnector(new SynchronizationProfile(syncProfile), configService);

            if (queryFilter.AzureFilteringEnabled)
            {
                var testQueryResult = filterQueryTestService.TestFilterQuery(syncProfile, queryFilter.WiqlFilterText, FilterQueryType.Wiql, tfsConnector);
                // A failed test throws QueryFilterValidationException with the reported reason.
                // Because Clear has already run, the profile is then left with no filters.
                if (!testQueryResult.Result.Success)
                {
                    throw new QueryFilterValidationException(testQueryResult.Result.Reason);
                }
            }

            if (queryFilter.JiraFilteringEnabled)
            {
                var testQueryResult = filterQueryTestService.TestFilterQuery(syncProfile, queryFilter.JqlFilterText, FilterQueryType.Jql, tfsConnector);
                if (!testQueryResult.Result.Success)
                {
                    throw new QueryFilterValidationException(testQueryResult.Result.Reason);
                }
            }

            // This line is reached only when every enabled test passed. With both flags off, the
            // filter is saved without any test.
            syncProfileService.SetSynchronizationQueryFilter(syncProfile.Guid, filterQuery);
        }

        public void Clear(SyncProfile syncProfile)
        {
            var actualSynchronizationProfile = syncProfileService.Get(syncProfile.Guid);
            // Each stored filter is removed by Id. A missing profile or filter list skips the
            // removal, but the query filter is cleared regardless.
            actualSynchronizationProfile?.SynchronizationFilters?.ForEach((filter) => { syncProfileService.RemoveSynchronizationFilter(syncProfile.Guid, filter.Id); });
            syncProfileService.ClearSynchronizationQueryFilter(syncProfile.Guid);
        }
    }
}
