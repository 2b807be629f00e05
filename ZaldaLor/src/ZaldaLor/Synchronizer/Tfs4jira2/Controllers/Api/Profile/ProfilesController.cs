/*
 * Exposes the link-type mapping settings of a synchronization profile. It reads the whole link
 * configuration, adds and deletes single type mappings, and lists the Jira and TFS link types that
 * can be mapped. Each action hands the work to the links configuration service. The add, delete
 * and listing actions then report a usage event to the analytics service. Profile lookups go
 * through GetSyncProfile, which turns a missing profile into 404.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Web.Http;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Services.Analytics;
using ZaldaLor.Synchronizer.Tfs4jira2.Configuration.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Models;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile
{
    [RoutePrefix("api/profiles")]
    [ExceptionLoggingFilter]
    public class ProfilesController : ApiController
    {
        private readonly IProfileConfigurationAnalyticsService profileConfigurationAnalyticsService;
        private readonly ISyncProfileService _SyncProfileService;
        private readonly ItemsLinkingConfigurationService ItemsLinkingConfigurationService;

        public ProfilesController(ISyncProfileService syncProfileService,
            ItemsLinkingConfigurationService itemsLinkingConfigurationService, 
            IProfileConfigurationAnalyticsService profileConfigurationAnalyticsService)
        {
            this._SyncProfileService = syncProfileService;
            this.ItemsLinkingConfigurationService = itemsLinkingConfigurationService;
            // Only the analytics service is checked for null here; the other two services are
            // stored as given.
            this.profileConfigurationAnalyticsService = profileConfigurationAnalyticsService ??
                                                        throw new ArgumentNullException(nameof(profileConfigurationAnalyticsService));
        }

        [HttpGet]
        [Route("{profileGuid}/mappings/links")]
        public ItemsLinkingConfiguration GetItemsLinkingConfiguration(Guid profileGuid)
        {
            var syncProfile = GetSyncProfile(profileGuid);
            return ItemsLinkingConfigurationService.GetItemsLinkingConfiguration(syncProfile);
        }

        [HttpPost]
        [Route("{profileGuid}/mappings/links/values")]
        public ItemsLinkTypesMapping AddItemsLinkingConfigurationTypesMapping(Guid profileGuid, [FromBody] ItemsLinkTypesMapping newItemsLinkTypesMapping)
        {
            var syncProfile = GetSyncProfile(profileGuid);

            var createdItemsLinkTypesMapping = ItemsLinkingConfigurationService.AddLinksTypeMapping(syncProfile, newItemsLinkTypesMapping);
            // This event is reported after the add returns, so a failed add sends no event.
            profileConfigurationAnalyticsService.LinksMapped();
            return createdItemsLinkTypesMapping;
        }

        [HttpDelete]
        [Route("{profileGuid}/mappings/links/values/{typesMappingId}")]
        public void RemoveItemsLinkingConfigurationTypesMapping(Guid profileGuid, int typesMappingId)
        {
            // The mapping is deleted by its id, and the unmapped event follows only if the delete
            // does not throw.
            ItemsLinkingConfigurationService.DeleteLinksTypeMapping(typesMappingId);
            profileConfigurationAnalyticsService.LinksUnmapped();
        }
        
        [HttpGet]
        [Route("{profileGuid}/mappings/links/availableValues")]
        public object GetAvailableValues(Guid profileGuid, CancellationToken cancellationToken)
        {
            var synchronizationProfile = new SynchronizationProfile(GetSyncProfile(profileGuid));
            // The request's cancellation token is passed on. Item1 holds the Jira link types and
            // Item2 the TFS ones, as the response below maps them.
            var availableValues = ItemsLinkingConfigurationService.GetAvailableValues(synchronizationProfile, cancellationToken);
            
            // A view is counted only after the available values have been fetched without an
            // exception.
            profileConfigurationAnalyticsService.LinksViewed();

            // The current hierarchy settings are returned alongside the link types, built from the
            // same profile object.
            return new
            {
                hierarchyConfiguration=new HierarchyConfiguration(synchronizationProfile),
                jiraLinkTypeWithLabels=availableValues.Item1,
                tfsLinkTypeWithLabels=availableValues.Item2
            };
        }

        /// <summary>
        /// This returns the entity itself, unwrapped, and throws 404 for an unknown guid. Callers
        /// that need a SynchronizationProfile wrap it themselves, as GetAvailableValues does.
        /// </summary>
        private Domain.Entity.SyncProfile GetSyncProfile(Guid profileGuid)
        {
            var sp = _SyncProfileService.Get(profileGuid);
            if (sp == null)
            {
                throw new ConfigurationHttpException(HttpStatusCode.NotFound, $"Synchronization profile with guid {profileGuid} not found");
            }

            return sp;
        }
    }
}
