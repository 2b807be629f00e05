/*
 * Reads and writes the hierarchy-sync settings of a sync profile over HTTP. GET builds a
 * HierarchyConfiguration from the profile and adds the Jira link types from the items-linking
 * service. It also reports whether the profile maps the Epic issue type and the epic-label custom
 * field. POST writes four hierarchy properties straight onto the profile entity in a new database
 * context and saves them. It then compares the old and new configuration and sends analytics
 * events only for settings that changed.
 */
using System;
using System.Linq;
using System.Net;
using System.Web.Http;
using log4net;
using ZaldaLor.Synchronizer.Db;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Services.Analytics;
using ZaldaLor.Synchronizer.Tfs4jira2.Configuration.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.JiraSource;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api
{
	[RoutePrefix("api/profiles/{profileGuid}/mappings/hierarchy")]
	public class HierarchyController : ApiController
	{
		private readonly ISyncProfileService syncProfileService;
		private readonly ItemsLinkingConfigurationService itemsLinkingConfigurationService;
		private readonly IProfileConfigurationAnalyticsService profileConfigurationAnalyticsService;

		private static readonly ILog Log = LogManager.GetLogger(typeof(ProfilesController));
		public HierarchyController(ISyncProfileService syncProfileService, ItemsLinkingConfigurationService itemsLinkingConfigurationService, IProfileConfigurationAnalyticsService analyticsService)
		{
			this.syncProfileService = syncProfileService;
			this.itemsLinkingConfigurationService = itemsLinkingConfigurationService;
			profileConfigurationAnalyticsService = analyticsService;
		}

		[HttpGet]
		[Route]
		public object GetHierarchyConfiguration(Guid profileGuid)
		{
			var synchronizationProfile = GetSynchronizationProfile(profileGuid);

			var linkTypesWithLabels = itemsLinkingConfigurationService.GetJiraAvailableValues(synchronizationProfile);
			var hierarchyConfiguration = new HierarchyConfiguration(synchronizationProfile);
			return PrepareResponse(hierarchyConfiguration, synchronizationProfile, linkTypesWithLabels);
		}

		[HttpPost]
		[Route]
		public void SaveHierarchyConfiguration(Guid profileGuid, [FromBody] HierarchyConfiguration newHierarchyConfiguration)
		{
			// A missing or unbindable request body arrives as null and is rejected with 400 before
			// any database work.
			if (null == newHierarchyConfiguration)
				throw new ConfigurationHttpException(HttpStatusCode.BadRequest, "Malformed input data");

			// The profile entity is loaded and saved through this context directly rather than
			// through the sync profile service.
			using (var db = DbContextProvider.GetContext())
			{
				var syncProfile = db.Profiles.FirstOrDefault(p => p.Guid == profileGuid);

				if (syncProfile == null)
					throw new ConfigurationHttpException(HttpStatusCode.NotFound, $"Synchronization profile with guid {profileGuid} not found");

				// Built before the four assignments below overwrite the entity's hierarchy
				// properties, so the analytics comparison has the previous settings as its old
				// state.
				var currentHierarchyConfiguration = new HierarchyConfiguration(new SynchronizationProfile(syncProfile));

				syncProfile.HierarchySyncIsOn = newHierarchyConfiguration.Enabled;
				syncProfile.HierarchyJiraLinkType = newHierarchyConfiguration.JiraLinkId;
				syncProfile.HierarchyUseEpicLinks = newHierarchyConfiguration.UseEpicLinks;
				syncProfile.HierarchyJiraLinkIsInverted = newHierarchyConfiguration.JiraLinkIsInverted;

				db.SaveChanges();

				// Runs only after SaveChanges returns, so a failed save sends no analytics events.
				SendGoogleAnalytics(currentHierarchyConfiguration, newHierarchyConfiguration);
			}
		}

		private void SendGoogleAnalytics(HierarchyConfiguration currentHierarchyConfiguration, HierarchyConfiguration newHierarchyConfiguration)
		{
			// A change of the Enabled flag is reported whether it is turned on or off.
			if (newHierarchyConfiguration.Enabled != currentHierarchyConfiguration.Enabled)
			{
				profileConfigurationAnalyticsService.HierarchyUsageSwitched(newHierarchyConfiguration.Enabled);
			}

			// Once hierarchy sync is disabled, changes to the link type, epic links or inversion
			// send no events.
			if (!newHierarchyConfiguration.Enabled) { return; }

			// Example: same JiraLinkId, inversion going from false to true, Enabled true; both
			// HierarchyJiraLinkSelected and HierarchyJiraLinkIsInvertedSwitched(true) fire,
			// because a changed inversion also counts as a changed link title.
			if (JiraLinkTitleChanged(currentHierarchyConfiguration, newHierarchyConfiguration))
			{
				profileConfigurationAnalyticsService.HierarchyJiraLinkSelected(newHierarchyConfiguration.JiraLinkTitle);
			}

			if (newHierarchyConfiguration.UseEpicLinks != currentHierarchyConfiguration.UseEpicLinks)
			{
				profileConfigurationAnalyticsService.HierarchyEpicLinksUsageSwitched(newHierarchyConfiguration.UseEpicLinks);
			}

			if (newHierarchyConfiguration.JiraLinkIsInverted != currentHierarchyConfiguration.JiraLinkIsInverted)
			{
				profileConfigurationAnalyticsService.HierarchyJiraLinkIsInvertedSwitched(newHierarchyConfiguration.JiraLinkIsInverted);
			}
		}

		private bool JiraLinkTitleChanged(HierarchyConfiguration currentHierarchyConfiguration, HierarchyConfiguration newHierarchyConfiguration)
		{
			return newHierarchyConfiguration.JiraLinkId != currentHierarchyConfiguration.JiraLinkId
				   || newHierarchyConfiguration.JiraLinkIsInverted != currentHierarchyConfiguration.JiraLinkIsInverted;
		}

		private object PrepareResponse(HierarchyConfiguration hierarchyConfiguration,
			SynchronizationProfile synchronizationProfile, System.Collections.Generic.IList<JiraLinkTypeWithLabels> jiraLinkTypeWithLabels)
		{
			return new
			{
				Configuration = hierarchyConfiguration,
				EpicTypeMapped = IsEpicTypeMapped(synchronizationProfile),
				EpicNameMapped = IsEpicNameMapped(synchronizationProfile),
				JiraLinkTypes = jiraLinkTypeWithLabels
			};
		}

		private bool IsEpicTypeMapped(SynchronizationProfile synchronizationProfile)
		{
			var fieldMappingForJiraName = synchronizationProfile.GetFieldMappingForJiraName("issuetype");
			// None (no issuetype mapping) gives false; Some is true only if a value mapping's
			// JiraValue equals "Epic" by case-sensitive ordinal comparison.
			return fieldMappingForJiraName.Some((fieldMapping) => fieldMapping.ValueMappings.Exists(valueMapping => valueMapping.JiraValue.Equals("Epic"))).None(() => false);
		}

		private bool IsEpicNameMapped(SynchronizationProfile synchronizationProfile)
		{
			// True as soon as a mapping for this custom field exists, whatever its value mappings
			// are.
			var fieldMappingForJiraName = synchronizationProfile.GetFieldMappingForJiraCustomFieldName("com.pyxis.greenhopper.jira:gh-epic-label");
			return fieldMappingForJiraName.IsSome;
		}

		private SynchronizationProfile GetSynchronizationProfile(Guid profileGuid)
		{
			var syncProfile = syncProfileService.Get(profileGuid);

			// A GUID with no profile becomes a 404 before the SynchronizationProfile wrapper is
			// built.
			if (syncProfile == null)
				throw new ConfigurationHttpException(HttpStatusCode.NotFound, $"Synchronization profile with guid {profileGuid} not found");

			return new SynchronizationProfile(syncProfile);
		}
	}
}
