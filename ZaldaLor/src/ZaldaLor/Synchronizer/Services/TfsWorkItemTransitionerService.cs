/*
 * Brings a TFS work item's System.State in line with the state that the field mappings derive from
 * a Jira issue's current status. TransitionWorkItemIfNeeded first compares the current state with
 * that mapped target and acts only when they differ. It then replays the issue's status history
 * one step at a time, and if anything in that path throws, it sets the mapped target state
 * directly instead. Each step reloads update data through TfsService, sets the state, sets or
 * clears the Reason and ResolvedReason fields from the Jira resolution, and saves; the final state
 * is then checked against the mapped target. TfsService is a settable property that no constructor
 * assigns, and the parameterless constructor leaves the mappers and config service null.
 */
using Newtonsoft.Json.Linq;
using log4net;
using LanguageExt.UnsafeValueAccess;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Mapping;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Models;

namespace ZaldaLor.Synchronizer.Services
{
	public class TfsWorkItemTransitionerService : ITfsWorkItemTransitionerService
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(TfsWorkItemTransitionerService));
		/// <summary>
		/// Maps Jira values to TFS values; used for the target state, for each replayed status and
		/// for the reason fields.
		/// </summary>
		private readonly ITfsFieldValueProvider fieldMapperToTfs;
		/// <summary>
		/// Maps TFS values back to Jira values; used only to find where history replay should
		/// start.
		/// </summary>
		private readonly IJiraFieldValuesProvider fieldMapperToJira;
		/// <summary>
		/// Read only to decide whether SOAP work items store the resolution in System.Reason.
		/// </summary>
		private readonly IConfigService configService;

		/// <summary>
		/// Must be set before a transition runs: both transition paths call it to reload update
		/// data and to validate and save the work item.
		/// </summary>
		public ITfsService TfsService { get; set; }

		public TfsWorkItemTransitionerService()
		{
		}

		public TfsWorkItemTransitionerService(ITfsFieldValueProvider fieldMapperToTfs, IJiraFieldValuesProvider fieldMapperToJira, IConfigService configService)
		{
			this.fieldMapperToTfs = fieldMapperToTfs ?? throw new ArgumentNullException(nameof(fieldMapperToTfs));
			this.fieldMapperToJira = fieldMapperToJira ?? throw new ArgumentNullException(nameof(fieldMapperToJira));
			this.configService = configService ?? throw new ArgumentNullException(nameof(configService));
		}

		public void TransitionWorkItemIfNeeded(FieldMappingWithMeta fieldMappingWithMeta, SynchronizationContext context, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IItem workItem, JToken issue, CancellationToken cancellationToken)
		{
			if (NeedTransition(fieldMappingWithMeta, context, jiraFieldsMeta, workItem, issue, cancellationToken))
			{
				TransitionWorkItem(fieldMappingWithMeta, jiraFieldsMeta, workItem, issue, context, cancellationToken);
			}
		}

		/// <summary>
		/// Only System.State is considered, and only when the work item has that field and a
		/// mapping applies to it. The method returns on the first such match, so a State "Active"
		/// with a mapped target "Resolved" gives true. It returns false when State is unmapped,
		/// absent from the work item, or has no mapping for this item and issue.
		/// </summary>
		private bool NeedTransition(FieldMappingWithMeta fieldMappingWithMeta, SynchronizationContext context, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IItem workItem, JToken issue, CancellationToken cancellationToken)
		{
			foreach (string tfsFieldToTransition in FieldMapper.GetTfsFieldsMapped(context.SyncProfile.FieldMappings, false))
			{
				if ("System.State".Equals(tfsFieldToTransition) && workItem.Fields.Contains(tfsFieldToTransition))
				{
					IField tfsFieldState = workItem.Fields.GetField(tfsFieldToTransition);
					var mapping = fieldMappingWithMeta.MappingForTfsField(workItem, issue, tfsFieldToTransition);
					if (mapping.IsSome)
					{
						var transitionTargetState = fieldMapperToTfs.GetTfsFieldValueFromIssue(context, mapping.ValueUnsafe(), jiraFieldsMeta, issue, tfsFieldState, false, cancellationToken);
						return !tfsFieldState.Value.Equals(transitionTargetState);
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Any exception from the history path triggers the forced path, including a history with
		/// no matching start state or a final state that differs from the target. The work item
		/// object may already hold a state set by earlier replay steps when the fallback starts.
		/// Only the fallback's exception is kept as the inner exception; the history failure is
		/// logged at debug level only.
		/// </summary>
		private void TransitionWorkItem(FieldMappingWithMeta fieldMappingWithMeta, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IItem workItem, JToken issue, SynchronizationContext context, CancellationToken cancellationToken)
		{
			try
			{
				TransitionWorkItemByFollowingIssueHistory(jiraFieldsMeta, workItem, issue, fieldMappingWithMeta, context, cancellationToken);
			}
			catch
			(Exception exByHistory)
			{
				Log.Debug($"Failed to transition TFS work item #{workItem.Id} from Jira issue {issue["key"]} using history following method: {exByHistory.Message}");

				try
				{
					TransitionWorkItemByForcefullySettingState(jiraFieldsMeta, workItem, issue, fieldMappingWithMeta, context, cancellationToken);
				}
				catch
				(Exception exDirectly)
				{
					Log.Debug($"Failed to transition TFS work item #{workItem.Id} from Jira issue {issue["key"]} by forcefully setting state: {exDirectly.Message}");

					throw new Exception($"Could not transition work item #{workItem.Id} with data from Jira issue {issue["key"]}", exDirectly);
				}
			}
		}

		/// <summary>
		/// When the issue has no status changes, this returns false without throwing. The caller
		/// ignores the return value, so in that case no forced fallback happens and the work item
		/// stays as it is.
		/// </summary>
		private bool TransitionWorkItemByFollowingIssueHistory(Dictionary<string, JiraFieldMeta> jiraFieldsMeta,
			IItem workItem, JToken issue, FieldMappingWithMeta fieldMappingWithMeta, SynchronizationContext context, CancellationToken cancellationToken)
		{
			Log.Debug("Trying to transition TFS work item #" + workItem.Id + " from Jira issue " + issue["key"] + " in status " + issue["fields"]["status"]["name"] + " using issue history following");
			// statuses and resolutions are parallel lists: index i of each comes from the same
			// changelog entry.
			var issueStatuses = GetIssueStatusesFromHistory(issue, out var resolutions);

			if (!issueStatuses.Any())
			{
				Log.Debug("Jira issue #" + issue["key"].Value<string>() + " is in its first status -- skipping TFS work item #" + workItem.Id + " transition");
				return false;
			}

			// from Jira issue history, find the last status from issueStatuses matching current TFS state
			int startIndex = FindLastMatchingStatus(issueStatuses, context, jiraFieldsMeta, "###TFS4JIRA###.JIRA.Status", workItem.Fields["System.State"]);
			if (startIndex < 0)
			{
				throw new Exception($"No status in Jira issue history matches current state ({workItem.Fields["System.State"]}) in TFS work item");
			}

			// Each remaining step is applied and saved separately, in history order, so TFS walks
			// through every intermediate state.
			for (int i = startIndex; i < issueStatuses.Count; i++)
			{
				string statusToTransitionTo = issueStatuses[i].To;

				// Only the status name is supplied; the mapper resolves the TFS state from that
				// name alone.
				var jiraTransitionValue = new JiraValue(new JObject { ["name"] = statusToTransitionTo });
				IField tfsStateField = workItem.Fields.GetField("System.State");
				var transitionValue = fieldMapperToTfs.GetTfsFieldValue(context, context.SyncProfile.FieldMappings, jiraFieldsMeta, tfsStateField, jiraTransitionValue, false, cancellationToken);

				// Read fresh values of resolved reason fields prior transition in order to override them after transition is done
				this.TfsService.GetWorkItemUpdateData(fieldMappingWithMeta, jiraFieldsMeta, workItem, issue, context, cancellationToken);

				workItem.Fields["System.State"] = transitionValue;

				// This is the resolution changed in the same changelog entry as this status
				// change, or null if that entry had none.
				Change? resolution = resolutions[i];
				if (resolution.HasValue)
				{
					Change jiraResolution = resolution.Value;
					SetOrClearResolvedReason(jiraFieldsMeta, workItem, jiraResolution, context, cancellationToken);
					SetOrClearReason(jiraFieldsMeta, workItem, jiraResolution, context, cancellationToken);

				}
				else
				{
					// With no resolution change in this step, each reason field is cleared only if
					// it is unmapped or its mapping's Jira default is "-empty-".
					ClearReasonField(workItem, context);
					ClearResolvedReasonField(workItem, context);
				}
				Log.Debug("Transitioning work item #" + workItem.Id + " to state " + transitionValue);
				this.TfsService.ValidateAndSaveWorkItem(workItem, context, cancellationToken);
			}

			// The replayed end state must equal the state mapped from the issue's current status;
			// otherwise this throws and the forced path runs.
			if (!IsWorkItemInDesiredTargetState(jiraFieldsMeta, issue, workItem, context, out object desiredTargetWorkItemTargetState, cancellationToken))
			{
				throw new Exception($"Resulting TFS work item state ({workItem.Fields["System.State"]}) " +
					$"differs from desired target value ({desiredTargetWorkItemTargetState})");
			}

			Log.Info("Transitioned TFS work item #" + workItem.Id + " with data from Jira issue " + issue["key"]);
			return true;
		}

		private static void ClearReasonField(IItem workItem, SynchronizationContext context)
		{
			if (WorkItemContainsFieldButMappingIsNullOrEmptyString(workItem, "System.Reason", context))
			{
				workItem.ClearReason();
			}
		}

		private static void ClearResolvedReasonField(IItem workItem, SynchronizationContext context)
		{
			if (WorkItemContainsFieldButMappingIsNullOrEmptyString(workItem, "Microsoft.VSTS.Common.ResolvedReason", context))
			{
				workItem.ClearResolvedReason();
			}
		}

		/// <summary>
		/// True when the work item has the field and there is either no mapping for it or a mapping
		/// whose Jira default value is "-empty-".
		/// </summary>
		private static bool WorkItemContainsFieldButMappingIsNullOrEmptyString(IItem workItem, string fieldName, SynchronizationContext context)
		{
			var resolvedReasonMapping = context.SyncProfile.GetMappingForTfsField(fieldName);
			return workItem.Fields.Contains(fieldName)
				&& (resolvedReasonMapping == null || resolvedReasonMapping.JiraDefaultValue == "-empty-");
		}

		/// <summary>
		/// For each change, the current TFS value is mapped to every candidate Jira value, with the
		/// change's From name passed as context. A change matches when any candidate's name equals
		/// From. Returns -1 when none match.
		/// </summary>
		private int FindLastMatchingStatus(List<Change> issueStatuses, SynchronizationContext context,
			Dictionary<string, JiraFieldMeta> fieldsMeta, string fieldName, object currentWorkitemValue)
		{
			return issueStatuses.FindLastIndex(s =>
			{
				string jiraStatusValueFromIssueHistory = s.From;

				return fieldMapperToJira.GetAllJiraFieldValues(context, context.SyncProfile.FieldMappings, fieldsMeta, fieldName,
						currentWorkitemValue, new JiraValue((JToken)jiraStatusValueFromIssueHistory))
					.Any(statusToken => string.Equals(jiraStatusValueFromIssueHistory, statusToken["name"].Value<string>()));

			});
		}

		/// <summary>
		/// Jumps straight to the mapped target state in a single save. Only ResolvedReason is
		/// handled here, not Reason, and only when the issue currently has a resolution.
		/// </summary>
		private void TransitionWorkItemByForcefullySettingState(Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IItem workItem,
			JToken issue, FieldMappingWithMeta fieldMappingWithMeta, SynchronizationContext context, CancellationToken cancellationToken)
		{
			Log.Debug($"Trying to transition work item #{workItem.Id} from Jira issue {issue["key"]} in status {issue["fields"]["status"]["name"]} by forcefully setting state");
			IField tfsStatusField = workItem.Fields.GetField("System.State");
			object workItemTargetState = GetWorkItemTargetState(jiraFieldsMeta, issue, tfsStatusField, context, cancellationToken);

			// Read fresh values of resolved reason fields prior transition in order to override them after transition is done
			this.TfsService.GetWorkItemUpdateData(fieldMappingWithMeta, jiraFieldsMeta, workItem, issue, context, cancellationToken);

			workItem.Fields["System.State"] = workItemTargetState;

			// A missing or valueless resolution leaves both reason fields untouched. Otherwise the
			// current resolution is treated as newly set, with From null.
			if (issue["fields"]["resolution"] != null && issue["fields"]["resolution"].HasValues)
			{
				var jiraResolution = new Change(from: null, to: issue["fields"]["resolution"]["name"].Value<string>());
				SetOrClearResolvedReason(jiraFieldsMeta, workItem, jiraResolution, context, cancellationToken);
			}

			Log.Debug($"Transitioning work item #{workItem.Id} to state {workItemTargetState}");
			this.TfsService.ValidateAndSaveWorkItem(workItem, context, cancellationToken);

			if (!IsWorkItemInDesiredTargetState(jiraFieldsMeta, issue, workItem, context, out object desiredTargetWorkItemTargetState, cancellationToken))
			{
				throw new Exception($"Resulting TFS work item state ({workItem.Fields["System.State"]})" +
					$" differs from desired target value ({desiredTargetWorkItemTargetState})");
			}

			Log.Info("Transitioned TFS work item #" + workItem.Id + " with data from Jira issue " + issue["key"]);
		}
		/// <summary>
		/// Thin wrapper that binds the ResolvedReason field name, its setter and its cleaner into
		/// SetOrClearField.
		/// </summary>
		public void SetOrClearResolvedReason(Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IItem workItem, Change jiraResolution, SynchronizationContext context,
			CancellationToken cancellationToken)
		{
			SetOrClearField(jiraFieldsMeta, workItem, jiraResolution, context, cancellationToken,
				"Microsoft.VSTS.Common.ResolvedReason",
				SetWorkItemResolvedReasonField,
				ClearResolvedReasonField);
		}
		/// <summary>
		/// Same as SetOrClearResolvedReason, but for System.Reason.
		/// </summary>
		public void SetOrClearReason(Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IItem workItem, Change jiraResolution, SynchronizationContext context,
		CancellationToken cancellationToken)
		{
			SetOrClearField(jiraFieldsMeta, workItem, jiraResolution, context, cancellationToken,
				"System.Reason",
				SetWorkItemReasonField,
				ClearReasonField);
		}

		/// <summary>
		/// Acts only when the TFS field is mapped and the change passes
		/// NewNonEmptyResolutionSetOrResolutionValueRemoved. The resolution name is then mapped to
		/// a field value. A null mapped value calls the cleaner, which applies its own mapping
		/// check; otherwise the value's string form goes to the setter.
		/// </summary>
		private void SetOrClearField(Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IItem workItem, Change jiraResolution, SynchronizationContext context,
			CancellationToken cancellationToken, string fieldName, Action<IItem, string> setter, Action<IItem, SynchronizationContext> cleaner)
		{
			if (context.SyncProfile.IsTfsFieldMapped(fieldName)
				&& NewNonEmptyResolutionSetOrResolutionValueRemoved(jiraResolution))
			{

				// When the resolution was removed, To is null, so the object's name is null and
				// the mapping decides what a cleared resolution becomes.
				var jiraResolutionJObject = ResolutionJObject(jiraResolution.To);
				var fieldValue = GetFieldValue(fieldName, jiraFieldsMeta, jiraResolutionJObject, context, cancellationToken);
				if (fieldValue == null)
				{
					cleaner(workItem, context);
					return;
				}
				setter(workItem, fieldValue.ToString());
			}
		}

		/// <summary>
		/// From null, To "Fixed" gives true; From "Fixed", To null gives true; From "Fixed", To
		/// "Duplicate" gives true. Only From null with To null gives false, meaning nothing
		/// changed.
		/// </summary>
		private static bool NewNonEmptyResolutionSetOrResolutionValueRemoved(Change jiraResolution)
		{
			// empty resolution field in Jira
			bool clearTfsFields = jiraResolution.To == null;
			// resolution was previously set in Jira
			bool jiraFieldRemoved = jiraResolution.From != null;
			return !clearTfsFields || jiraFieldRemoved;
		}

		private static JObject ResolutionJObject(string jiraResolution)
		{
			return new JObject { ["name"] = jiraResolution };
		}

		/// <summary>
		/// A value outside the field's allowed values is silently skipped and the field keeps its
		/// value.
		/// </summary>
		private void SetWorkItemReasonField(IItem workItem, string value)
		{
			string reasonFieldName = "System.Reason";
			if (workItem.Fields.AllowedValuesContain(reasonFieldName, value))
			{
				Log.Debug($"Setting TFS work item #{workItem.Id} resolved reason field value ({reasonFieldName}) to {value}");
				workItem.Fields[reasonFieldName] = value;
			}
		}
		/// <summary>
		/// Set resolved reason field
		/// </summary>
		/// <param name="workItem"></param>
		/// <param name="resolutionValue"></param>
		private void SetWorkItemResolvedReasonField(IItem workItem, string resolutionValue)
		{
			// The target field may be System.Reason instead, depending on item type and
			// configuration.
			string resolutionField = GetResolutionField(workItem);
			if (workItem.Fields.AllowedValuesContain(resolutionField, resolutionValue))
			{
				Log.Debug($"Setting TFS work item #{workItem.Id} resolved reason field value ({resolutionField}) to {resolutionValue}");
				workItem.Fields[resolutionField] = resolutionValue;
			}
		}

		/// <summary>
		/// SOAP work items use System.Reason only when the ReasonOverridesResolvedReason setting is
		/// true; every other item type always uses ResolvedReason.
		/// </summary>
		private string GetResolutionField(IItem workItem)
		{
			string resolutionField;
			if (workItem is TfsSoapItem)
			{
				resolutionField = ReasonOverridesResolvedReason() ? "System.Reason" : "Microsoft.VSTS.Common.ResolvedReason";
			}
			else
			{
				resolutionField = "Microsoft.VSTS.Common.ResolvedReason";
			}

			return resolutionField;
		}

		private bool ReasonOverridesResolvedReason()
		{
			// The default is "false". Only "true", compared case-insensitively, enables the
			// override.
			return configService.Get("ReasonOverridesResolvedReason", "false").Equals("true", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Wraps the field name in a NullField so the mapper can select the mapping by TFS field
		/// name alone, with no real work item field involved.
		/// </summary>
		public virtual object GetFieldValue(string tfsFieldName, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, JObject jObject,
			SynchronizationContext context, CancellationToken cancellationToken)
		{
			var field = new NullField(tfsFieldName);
			return fieldMapperToTfs.GetTfsFieldValue(context, context.SyncProfile.FieldMappings, jiraFieldsMeta,
				field, new JiraValue(jObject), false, cancellationToken);
		}

		/// <summary>
		/// The target is the mapping of the issue's current status object, not of any history
		/// entry.
		/// </summary>
		private object GetWorkItemTargetState(Dictionary<string, JiraFieldMeta> jiraFieldsMeta, JToken issue,
			IField tfsStatusField, SynchronizationContext context, CancellationToken cancellationToken)
		{
			return fieldMapperToTfs.GetTfsFieldValue(context, context.SyncProfile.FieldMappings,
				jiraFieldsMeta, tfsStatusField, new JiraValue(issue["fields"]["status"]), false, cancellationToken);
		}

		/// <summary>
		/// The out value is set even when this returns false, so callers can use it in their
		/// exception message.
		/// </summary>
		private bool IsWorkItemInDesiredTargetState(Dictionary<string, JiraFieldMeta> jiraFieldsMeta,
			JToken issue, IItem workItem, SynchronizationContext context, out object desiredTargetWorkItemTargetState, CancellationToken cancellationToken)
		{
			IField tfsStatusField = workItem.Fields.GetField("System.State");
			desiredTargetWorkItemTargetState = GetWorkItemTargetState(jiraFieldsMeta, issue, tfsStatusField, context, cancellationToken);
			return desiredTargetWorkItemTargetState.Equals(workItem.Fields["System.State"]);
		}

		/// <summary>
		/// Within one changelog entry, the last status item and the last resolution item win.
		/// Entries without a status change are dropped, along with any resolution change in them.
		/// </summary>
		public static List<Change> GetIssueStatusesFromHistory(JToken issue, out List<Change?> resolutions)
		{
			List<JToken> changeLogItems = GetOrderedHistory(issue);

			var statuses = new List<Change>();
			resolutions = new List<Change?>();

			foreach (var item in changeLogItems)
			{
				Change? status = null;
				Change? resolution = null;
				foreach (var subItem in item["items"].AsEnumerable())
				{
					string fieldValue = GetFieldValue(subItem);
					var change = ChangeFromItem(subItem);
					if ("status" == fieldValue)
					{
						status = change;
					}
					else if ("resolution" == fieldValue)
					{
						resolution = change;
					}
				}
				if (status.HasValue)
				{
					statuses.Add(status.Value);
					resolutions.Add(resolution);
				}
			}


			return statuses;
		}

		/// <summary>
		/// Ordering uses the numeric changelog id, which is read as a long.
		/// </summary>
		private static List<JToken> GetOrderedHistory(JToken issue)
		{
			return issue["changelog"]["histories"].AsEnumerable()
				.OrderBy(changelogItem => changelogItem["id"].Value<long>()).ToList();
		}

		private static string GetFieldValue(JToken item)
		{
			return item["field"].Value<string>();
		}

		/// <summary>
		/// fromString and toString may be null, for example when a resolution is first set or
		/// removed.
		/// </summary>
		private static Change ChangeFromItem(JToken item)
		{
			return new Change(item["fromString"].Value<string>(), item["toString"].Value<string>());
		}

	}
	/// <summary>
	/// Immutable from/to pair of names; ToString renders it as "Open--&gt;Done".
	/// </summary>
	public readonly struct Change
	{
		public string From { get; }
		public string To { get; }

		public Change(string from, string to) : this()
		{
			From = from;
			To = to;
		}

		public override string ToString()
		{
			return From + "-->" + To;
		}
	}
}
