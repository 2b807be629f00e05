/*
 * Serves the hierarchy settings of one synchronization profile over HTTP. The GET action loads the
 * profile through the profile service and asks the links service for the selectable Jira link
 * types. It returns the stored hierarchy configuration with flags about epic mappings and the
 * project type. The POST action loads the profile entity in its own database context, snapshots
 * the current hierarchy configuration, overwrites the four hierarchy fields from the request body
 * and saves. It then diffs the snapshot against the request and sends one analytics event per
 * changed setting. A missing profile gives 404 in both actions.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using ZaldaLor.Synchronizer.Db;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Services.Analytics;
using ZaldaLor.Synchronizer.Tfs4jira2.Configuration.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira;
using ZaldaLor.Synchronizer.Utils.Jira;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile
{
    /// <summary>
    /// Both actions bind profileGuid from this prefix, and their bare [Route] attributes map them
    /// to the prefix itself.
    /// </summary>
    [RoutePrefix("api/profiles/{profileGuid}/mappings/hierarchy")]
    [ExceptionLoggingFilter]
    public class HierarchyController : ApiController
    {
        private readonly ISyncProfileService syncProfileService;
        private readonly ItemsLinkingConfigurationService itemsLinkingConfigurationService;
        private readonly IProfileConfigurationAnalyticsService profileConfigurationAnalyticsService;

        public HierarchyController(ISyncProfileService syncProfileService, 
            ItemsLinkingConfigurationService itemsLinkingConfigurationService, 
            IProfileConfigurationAnalyticsService analyticsService)
        {
            this.syncProfileService = syncProfileService;
            this.itemsLinkingConfigurationService = itemsLinkingConfigurationService;
            this.profileConfigurationAnalyticsService = analyticsService;
        }

        [HttpGet]
        [Route]
        public object GetHierarchyConfiguration(Guid profileGuid)
        {
            var synchronizationProfile = GetSynchronizationProfile(profileGuid);
            var linkValues = itemsLinkingConfigurationService.GetJiraAvailableValues(synchronizationProfile);
            var hierarchyConfiguration = new HierarchyConfiguration(synchronizationProfile);
            // The result is an anonymous object, so its property names become the keys of the
            // serialized response.
            return PrepareResponse(hierarchyConfiguration, synchronizationProfile, linkValues);
        }

        [HttpPost]
        [Route]
        public void SaveHierarchyConfiguration(Guid profileGuid, [FromBody] HierarchyConfiguration newHierarchyConfiguration)
        {
            // A body that cannot be bound arrives as null and is rejected with 400 before any
            // database access.
            if(newHierarchyConfiguration == null)
            {
                throw new ConfigurationHttpException(HttpStatusCode.BadRequest, "Malformed input data");
            }

            // The context is disposed at the end of this block, after both the save and the
            // analytics calls.
            using (var dbContext = DbContextProvider.GetContext())
            {
                var sp = dbContext.Profiles.FirstOrDefault(p => p.Guid == profileGuid);
                if (sp == null)
                {
                    throw new ConfigurationHttpException(HttpStatusCode.NotFound,
                                                         $"Synchronization profile with guid {profileGuid} not found");
                }

                // This snapshot is built before the assignments below, while the entity still
                // holds the stored settings. SendGoogleAnalytics compares it with the request
                // body, so moving it after the assignments would hide every change.
                var currentHierarchyConfiguration =
                    new HierarchyConfiguration(new SynchronizationProfile(sp));

                sp.HierarchySyncIsOn = newHierarchyConfiguration.Enabled;
                sp.HierarchyJiraLinkType = newHierarchyConfiguration.JiraLinkId;
                sp.HierarchyUseEpicLinks = newHierarchyConfiguration.UseEpicLinks;
                sp.HierarchyJiraLinkIsInverted = newHierarchyConfiguration.JiraLinkIsInverted;
                // Analytics are sent only after the save returns, so a failed save sends no
                // events.
                dbContext.SaveChanges();
                SendGoogleAnalytics(currentHierarchyConfiguration, newHierarchyConfiguration);
            }
        }

        private void SendGoogleAnalytics(HierarchyConfiguration currentHierarchyConfiguration, HierarchyConfiguration newHierarchyConfiguration)
        {
            if(newHierarchyConfiguration.Enabled != currentHierarchyConfiguration.Enabled)
            {
                profileConfigurationAnalyticsService.HierarchyUsageSwitched(newHierarchyConfiguration.Enabled);
            }

            // When the new configuration is disabled, only the on/off switch is reported, and
            // changes to the link, epic-link or inversion settings send nothing.
            if (!newHierarchyConfiguration.Enabled) return;
            
            if(JiraLinkTitleChanged(currentHierarchyConfiguration, newHierarchyConfiguration))
            {
                profileConfigurationAnalyticsService.HierarchyJiraLinkSelected(newHierarchyConfiguration.JiraLinkTitle);
            }
            if (newHierarchyConfiguration.UseEpicLinks != currentHierarchyConfiguration.UseEpicLinks)
            {
                profileConfigurationAnalyticsService.HierarchyEpicLinksUsageSwitched(newHierarchyConfiguration.UseEpicLinks);
            }
            if(newHierarchyConfiguration.JiraLinkIsInverted != currentHierarchyConfiguration.JiraLinkIsInverted)
            {
                profileConfigurationAnalyticsService.HierarchyJiraLinkIsInvertedSwitched(newHierarchyConfiguration.JiraLinkIsInverted);
            }
        }

        /// <summary>
        /// This returns true when either the link id or its direction differs. For example, if the
        /// stored id is 3 and not inverted, and the new id is 3 and inverted, it returns true, so
        /// that save sends both HierarchyJiraLinkSelected and HierarchyJiraLinkIsInvertedSwitched.
        /// </summary>
        private bool JiraLinkTitleChanged(HierarchyConfiguration currentHierarchyConfiguration, HierarchyConfiguration newHierarchyConfiguration)
        {
            return newHierarchyConfiguration.JiraLinkId != currentHierarchyConfiguration.JiraLinkId ||
                   newHierarchyConfiguration.JiraLinkIsInverted != currentHierarchyConfiguration.JiraLinkIsInverted;
        }

        private object PrepareResponse(HierarchyConfiguration hierarchyConfiguration, SynchronizationProfile synchronizationProfile, 
            System.Collections.Generic.IList<JiraSource.JiraLinkTypeWithLabels> jiraLinkTypeWithLabels)
        {
            return new
            {
                hierarchyConfiguration,
                isEpicTypeMapped = IsEpicTypeMapped(synchronizationProfile),
                isEpicNameMapped = IsEpicNameMapped(synchronizationProfile),
                jiraLinkTypeWithLabels = jiraLinkTypeWithLabels,
                isNextGenProject = synchronizationProfile.JiraProjectType == JiraProjectType.NextGen,
            };
        }

        /// <summary>
        /// This is true only if an issuetype field mapping exists and one of its value mappings has
        /// a Jira value equal to "Epic". The string comparison is case-sensitive, so "epic" does
        /// not count. If no issuetype mapping exists, the None branch yields false.
        /// </summary>
        private bool IsEpicTypeMapped(SynchronizationProfile synchronizationProfile)
        {
            return synchronizationProfile
                .GetFieldMappingForJiraName("issuetype")
                .Some(fieldMapping => 
                    fieldMapping.ValueMappings.Exists(valueMapping => valueMapping.JiraValue.Equals("Epic")))
                .None(() => false);
        }

        private bool IsEpicNameMapped(SynchronizationProfile synchronizationProfile)
        {
            // This is true when any mapping exists for the Jira custom field with this key,
            // whatever its values are.
            return synchronizationProfile.GetFieldMappingForJiraCustomFieldName("com.pyxis.greenhopper.jira:gh-epic-label").IsSome;
        }

        /// <summary>
        /// The profile service returns null for an unknown guid, and that is turned into 404. A
        /// found entity is wrapped in a SynchronizationProfile for the configuration and flag
        /// helpers.
        /// </summary>
        private SynchronizationProfile GetSynchronizationProfile(Guid profileGuid)
        {
            var sp = syncProfileService.Get(profileGuid);
            if (sp == null)
            {
                throw new ConfigurationHttpException(HttpStatusCode.NotFound, $"Synchronization profile with guid {profileGuid} not found");
            }

            return new SynchronizationProfile(sp);
        }
    }
}
