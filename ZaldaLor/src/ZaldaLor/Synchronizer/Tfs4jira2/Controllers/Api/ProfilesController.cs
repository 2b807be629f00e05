/*
 * Exposes HTTP endpoints under api/profiles for reading and editing how item links are mapped for
 * one synchronization profile. Every action except deletion first resolves the stored profile
 * through GetSyncProfile, which turns a missing profile into a 404. The actual work is handed to
 * ItemsLinkingConfigurationService. The add, remove and available-values actions then report an
 * event to the analytics service, but only after that work has returned.
 */
using Microsoft.TeamFoundation.Core.WebApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Jira;
using ZaldaLor.Synchronizer.Connectors.Jira.Domain;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Connectors.Tfs.Domain;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Services.Analytics;
using ZaldaLor.Synchronizer.Tfs4jira2.Configuration.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.JiraSource;
using ZaldaLor.Synchronizer.Tfs4jira2.Tools;
using ZaldaLor.Synchronizer.Models.Tfs;
using System;
using System.Dynamic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Web.Http;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api
{
    /// <summary>
    /// Every route below is relative to api/profiles, with the profile guid as the first segment.
    /// </summary>
    [RoutePrefix("api/profiles")]
    public class ProfilesController : ApiController
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(ProfilesController));

        public ISyncProfileService SyncProfileService { get; set; }

        public ItemsLinkingConfigurationService ItemsLinkingConfigurationService { get; set; }

        private readonly IProfileConfigurationAnalyticsService profileConfigurationAnalyticsService;

        public ProfilesController(
            ISyncProfileService syncProfileService,
            ItemsLinkingConfigurationService itemsLinkingConfigurationService,
            IProfileConfigurationAnalyticsService profileConfigurationAnalyticsService)
        {
            this.SyncProfileService = syncProfileService;
            this.ItemsLinkingConfigurationService = itemsLinkingConfigurationService;
            // Only the analytics service is checked for null here; the other two dependencies are
            // stored as given.
            this.profileConfigurationAnalyticsService = profileConfigurationAnalyticsService ?? throw new ArgumentNullException(nameof(profileConfigurationAnalyticsService));
        }

        [HttpGet, Route("{profileGuid}/mappings/links")]
        public ItemsLinkingConfiguration GetItemsLinkingConfiguration(Guid profileGuid)
        {
            SyncProfile profile = GetSyncProfile(profileGuid);
            return ItemsLinkingConfigurationService.GetItemsLinkingConfiguration(profile);
        }

        [HttpPost, Route("{profileGuid}/mappings/links/values")]
        public ItemsLinkTypesMapping AddItemsLinkingConfigurationTypesMapping(Guid profileGuid, [FromBody] ItemsLinkTypesMapping newItemsLinkTypesMapping)
        {
            SyncProfile profile = GetSyncProfile(profileGuid);
            var result = ItemsLinkingConfigurationService.AddLinksTypeMapping(profile, newItemsLinkTypesMapping);
            // The event is recorded only after AddLinksTypeMapping returns, so a thrown exception
            // leaves no analytics record.
            profileConfigurationAnalyticsService.LinksMapped();
            return result;
        }

        [HttpDelete, Route("{profileGuid}/mappings/links/values/{typesMappingId}")]
        public void RemoveItemsLinkingConfigurationTypesMapping(Guid profileGuid, int typesMappingId)
        {
            // The mapping is deleted by typesMappingId alone. profileGuid is not looked up, so an
            // unknown profile does not produce a 404 on this route.
            ItemsLinkingConfigurationService.DeleteLinksTypeMapping(typesMappingId);
            profileConfigurationAnalyticsService.LinksUnmapped();
        }

        [HttpGet, Route("{profileGuid}/mappings/links/availableValues")]
        public object GetAvailableValues(Guid profileGuid, CancellationToken cancellationToken)
        {
            SyncProfile syncProfile = GetSyncProfile(profileGuid);
            // The stored SyncProfile is wrapped in a SynchronizationProfile, which both the
            // service call and HierarchyConfiguration below take.
            var profile = new SynchronizationProfile(syncProfile);
            // The result is a tuple: Item1 holds the Jira link types and Item2 the TFS link types,
            // as the response object below maps them.
            var availableLinkTypes = ItemsLinkingConfigurationService.GetAvailableValues(profile, cancellationToken);

            // Logged only after the available values were fetched without an exception.
            profileConfigurationAnalyticsService.LinksViewed();

            // The property names of this anonymous object become the field names of the response,
            // so renaming them changes what callers receive.
            return new {
                templates = new HierarchyConfiguration(profile),
                jiraLinkTypes = availableLinkTypes.Item1,
                tfsLinkTypes = availableLinkTypes.Item2
            };
        }

        private SyncProfile GetSyncProfile(Guid profileGuid)
        {
            SyncProfile syncProfile = SyncProfileService.Get(profileGuid);
            if (syncProfile == null)
            {
                // Callers of GetSyncProfile never see a null profile. A null result from
                // SyncProfileService becomes a 404 ConfigurationHttpException that names the guid.
                throw new ConfigurationHttpException(HttpStatusCode.NotFound, string.Format("Synchronization profile with guid {0} not found", profileGuid));
            }
            return syncProfile;
        }
    }
}
