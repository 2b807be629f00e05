/*
 * Finds Jira sprints and moves issues into a sprint or the backlog. Sprint lists come from the
 * selectors the factory builds for a profile and are cached under a key made from the Jira URL and
 * project type, so profiles on the same Jira and project type share one entry holding the list and
 * its fetch time. MoveIssueToSprint resolves a sprint name or id against that entry, refetching
 * once when the lookup fails and the entry is old enough. It then calls the agile REST API for
 * cloud Jira or the greenhopper endpoint otherwise. The clear methods drop an entry.
 */
#region

using log4net;
using LazyCache;
using Newtonsoft.Json;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Db;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Services.Selectors;
using ZaldaLor.Synchronizer.Services.Selectors.Sprints;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;

#endregion

namespace ZaldaLor.Synchronizer.Services
{
	public class JiraSprintsService : IJiraSprintService
	{
		private const int MAX_CACHE_AGE_IN_SECONDS = 86400;
		private const int MAX_CACHE_AGE_IN_SECONDS_WHEN_ERROR = 180;
		private const string MAX_CACHE_AGE_IN_SECONDS_CONFIG_KEY = "jiraSprintsMetaDataTTL";
		private static readonly ILog Log = LogManager.GetLogger(typeof (JiraSprintsService));
		private readonly IAppCache cache;
		private readonly IAuthenticationFactory authenticationFactory;
		private readonly ISelectorFactory selectorFactory;
		private readonly int maxSprintsMetadataTtl;

		public JiraSprintsService(IAuthenticationFactory authenticationFactory, IConfigService configService, ISelectorFactory selectorFactory, IAppCache cache)
		{
			this.authenticationFactory = authenticationFactory ?? throw new ArgumentNullException(nameof(authenticationFactory));
			this.selectorFactory = selectorFactory ?? throw new ArgumentNullException(nameof(selectorFactory));
			this.cache = cache ?? throw new ArgumentNullException(nameof(cache));
			// The TTL in seconds is read from configuration, with 86400 s (24 h) passed as the
			// default.
			maxSprintsMetadataTtl = configService.Get(MAX_CACHE_AGE_IN_SECONDS_CONFIG_KEY, MAX_CACHE_AGE_IN_SECONDS);
		}

		public IEnumerable<JiraGreenHopperSprint> GetAllJiraSprints(SyncProfile syncProfile)
		{
			Log.Debug("Started getting sprints");

			var cacheKey = GetSprintCacheKey(syncProfile);
			// The expiry is absolute: an entry lives the full TTL from creation however often it
			// is read.
			var cacheExpirationTime = DateTimeOffset.Now.AddSeconds(maxSprintsMetadataTtl);
			// The factory runs only on a cache miss. The tuple's second item is the fetch time
			// that ShouldInvalidateCacheGivenError reads.
			var tuple = cache.GetOrAdd(cacheKey, () => RetrieveFreshSprintList(syncProfile), cacheExpirationTime);

			Log.Debug("Finished getting sprints");
			return tuple.Item1;
		}

		public void ClearCacheIfUsedOnlyBy(SyncProfile syncProfile)
		{
			using (var context = DbContextProvider.GetContext())
			{
				var cacheKey = GetSprintCacheKey(syncProfile);
				// Counts enabled profiles sharing this Jira URL and project type; fewer than two
				// means no other enabled profile uses the entry. With two enabled profiles on the
				// same Jira the count is 2 and the cache is kept.
				if (context.Profiles.Where(profile => profile.JiraUrl == syncProfile.JiraUrl && profile.JiraProjectType == syncProfile.JiraProjectType && profile.StateInt == (int) SyncProfileState.Enabled).Length() < 2)
				{
					Log.Debug($"Invalidating sprints cache for Jira instance: {syncProfile.JiraUrl} with project type: {syncProfile.JiraProjectType}");
					cache.Remove(cacheKey);
				}
			}
		}

		public void ForceCacheClear(SyncProfile syncProfile)
		{
			var cacheKey = GetSprintCacheKey(syncProfile);
			Log.Debug($"Invalidating sprints cache for Jira instance: {syncProfile.JiraUrl} with project type: {syncProfile.JiraProjectType}");
			cache.Remove(cacheKey);
		}

		private Tuple<IEnumerable<JiraGreenHopperSprint>, DateTime> RetrieveFreshSprintList(SyncProfile syncProfile)
		{
			Log.Info("Started retrieving fresh sprints");

			var sw = Stopwatch.StartNew();
			var sprintsList = new List<JiraGreenHopperSprint>();
			foreach (var selector in selectorFactory.CreateSprintSelectors(syncProfile))
			{
				try
				{
					// A selector failing with JiraSprintSelectorException is logged and skipped,
					// so the list can hold sprints only from the selectors that succeeded; other
					// exceptions are not caught here.
					sprintsList.AddRange(selector.Select());
				}
				catch (JiraSprintSelectorException exception)
				{
					Log.Warn("Error retrieving sprints using selector: " + exception.Message);
				}
			}
			sw.Stop();

			Log.Info($"Finished retrieving fresh sprints in {sw.Elapsed}");
			// DateTime.Now stamps when this list was fetched, which is the age later compared
			// against 180 s before a forced refresh.
			return new Tuple<IEnumerable<JiraGreenHopperSprint>, DateTime>(sprintsList, DateTime.Now);
		}

		private string GetSprintCacheKey(SyncProfile syncProfile)
		{
			return $"{syncProfile.JiraUrl}-${syncProfile.JiraProjectType}-sprints";
		}

		// sprint can be name or id of a sprint
		public void MoveIssueToSprint(SyncProfile syncProfile, string issueKey, string sprint, JiraSprintFieldValue.Type sprintValueType)
		{
			int? sprintId = null;
			// A blank or whitespace sprint leaves sprintId null, which both move methods treat as
			// the backlog; sprint must not be null here.
			if (sprint.Trim().Length == 0)
			{
				Log.DebugFormat("Moving issue '{0}' to backlog.", issueKey);
			}
			else
			{
				var findById = sprintValueType == JiraSprintFieldValue.Type.SprintId;

				// Ids are compared as invariant-culture strings, so sprint "42" matches the sprint
				// whose Id is 42.
				var sprints = GetAllJiraSprints(syncProfile).Where(x => sprint == (findById ? x.Id.ToString(CultureInfo.InvariantCulture) : x.Name));
				// Several selectors can return the same sprint, so matches are collapsed by Id
				// before counting.
				var sprintsList = GetUniqueSprints(sprints);
				// On zero or several matches the entry is dropped and refetched once, but only if
				// it is at least 180 s old and the profile maps sprints by name. For example, an
				// entry fetched 60 s ago is reused, and the checks below throw.
				if (sprintsList.Count != 1 && ShouldInvalidateCacheGivenError(syncProfile))
				{
					Log.Debug("Invalidating sprints cache as there is no corresponding sprint in Jira");

					var cacheKey = GetSprintCacheKey(syncProfile);
					cache.Remove(cacheKey);

					sprints = GetAllJiraSprints(syncProfile).Where(x => sprint == (findById ? x.Id.ToString(CultureInfo.InvariantCulture) : x.Name));
					sprintsList = GetUniqueSprints(sprints);
				}

				if (sprintsList.Count == 0 & findById)
				{
					throw new Exception("Trying to synchronize the Sprint field in Jira by sprint ID, but there is no sprint in Jira with ID: '" + sprint + "'");
				}

				if (sprintsList.Count == 0 && !findById)
				{
					throw new Exception("Trying to synchronize the Sprint field in Jira by sprint name, but there is no sprint in Jira called: '" + sprint + "'");
				}

				// After GetUniqueSprints an id lookup can never leave more than one match, so only
				// name lookups reach this case.
				if (sprintsList.Count > 1 && !findById)
				{
					throw new Exception("Trying to synchronize the Sprint field in Jira by sprint name, but there are more than one sprints in Jira called: '" + sprint + "'");
				}
				
				// A closed sprint is not used as a target, so the method returns without moving
				// the issue at all.
				if (sprintsList.First().IsClosed())
				{
					Log.DebugFormat("Sprint '{0}' is in status Closed. Sprint field for issue {1} will not be set.", sprintsList.First().Name, issueKey);
					return;
				}

				sprintId = sprintsList.First().Id;
				Log.DebugFormat("Moving issue {0} to sprint '{1}' (SprintId: {2}).", issueKey, sprintsList.First().Name, sprintsList.First().Id);
			}

			// Cloud Jira goes through the agile REST endpoints; other instances go through the
			// greenhopper rank endpoint.
			if (syncProfile.OnDemandJira)
			{
				MoveIssueToSprintUsingOfficialApi(syncProfile, issueKey, sprintId);
				return;
			}
			MoveIssueToSprintUsingLegacyApi(syncProfile, issueKey, sprintId);
		}

		private IReadOnlyCollection<JiraGreenHopperSprint> GetUniqueSprints(IEnumerable<JiraGreenHopperSprint> sprintsList)
		{
			// Keyed by Id, so the first sprint seen for each Id is kept and later copies are
			// ignored.
			var result = new Dictionary<int, JiraGreenHopperSprint>();

			foreach (var sprint in sprintsList)
			{
				var key = sprint.Id;

				if (!result.ContainsKey(key))
				{
					result[key] = sprint;
				}
			}

			return result.Values;
		}

		private bool ShouldInvalidateCacheGivenError(SyncProfile syncProfile)
		{
			var cacheKey = GetSprintCacheKey(syncProfile);
			var cacheTimestamp = cache.Get<Tuple<IEnumerable<JiraGreenHopperSprint>, DateTime>>(cacheKey).Item2;
			// Entries younger than 180 s are kept even when a lookup fails, so repeated failing
			// lookups don't refetch on every call.
			if ((DateTime.Now - cacheTimestamp).TotalSeconds < MAX_CACHE_AGE_IN_SECONDS_WHEN_ERROR)
			{
				return false;
			}

			// Refetches only when the profile maps the Jira sprint custom field by sprint name (a
			// sprint id needs no lookup).
			var sprintFieldMapping = syncProfile.FieldMappings.FirstOrDefault(mapping => mapping.JiraCustomFieldName == "com.pyxis.greenhopper.jira:gh-sprint");

			return sprintFieldMapping != null && sprintFieldMapping.MappingMode != FieldMappingMode.MAPPING_BY_ID;
		}

		private void MoveIssueToSprintUsingLegacyApi(SyncProfile syncProfile, string issueKey, int? sprintId)
		{
			// rankBeforeIssue is true only when sprintId is null, that is, when the issue goes to
			// the backlog.
			var content = new
			{
				issuesToMoveFromActiveSprint = new[] {issueKey},
				sprintId,
				rankBeforeIssue = sprintId == null
			};

			var expectedStatuses = new[] {HttpStatusCode.NoContent, HttpStatusCode.OK};
			var auth = authenticationFactory.CreateAuthenticationForJira(syncProfile);
			// The ticks query parameter makes each request URL distinct; either 204 or 200 counts
			// as success.
			JsonService.PutJson(syncProfile.JiraUrl + "/rest/greenhopper/1.0/sprint/rank?_=" + DateTime.Now.Ticks, auth, content, expectedStatuses);
		}

		private void MoveIssueToSprintUsingOfficialApi(SyncProfile syncProfile, string issueKey, int? sprintId)
		{
			var content = new {issues = new[] {issueKey}};
			// A null sprintId selects the backlog endpoint; otherwise the issues are posted to
			// that sprint's endpoint, and only 204 is accepted.
			var path = sprintId == null ? "/rest/agile/latest/backlog/issue" : $"/rest/agile/latest/sprint/{sprintId}/issue";

			var auth = authenticationFactory.CreateAuthenticationForJira(syncProfile);
			JsonService.PostJson(syncProfile.JiraUrl + path + "?_=" + DateTime.Now.Ticks, auth, content, HttpStatusCode.NoContent);
		}
	}
}
