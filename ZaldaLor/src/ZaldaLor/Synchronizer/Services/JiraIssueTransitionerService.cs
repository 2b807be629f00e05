// Description: Issue transition service

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using LanguageExt.UnsafeValueAccess;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Mapping;
using ZaldaLor.Synchronizer.Services.Jira.Meta;
using ZaldaLor.Synchronizer.Services.Selectors;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources;

namespace ZaldaLor.Synchronizer.Services
{
    /// <summary>
    /// Keeps a Jira issue's status in step with a TFS work item. ShouldTransition compares the
    /// issue's current status name with the status mapped from the work item. If they differ, Jira
    /// transitions are posted, trying two strategies in turn. Fields that a transition screen does
    /// not accept are sent afterwards in a separate issue update.
    /// </summary>
    public class JiraIssueTransitionerService : IJiraIssueTransitionerService
    {
        /// <summary>
        /// Maps Jira field keys to JSON values. Used as the field set of an issue update or
        /// transition body.
        /// </summary>
        public class IssueUpdateFields : Dictionary<string, JToken>
        {
        }

        /// <summary>
        /// Holds a field set to send to Jira. Shared by reference: methods below write into it, so
        /// the caller's instance sees those changes.
        /// </summary>
        public class IssueUpdateData
        {
            /// <summary>
            /// Stores the given dictionary itself, not a copy, so later edits through either
            /// reference affect both.
            /// </summary>
            public IssueUpdateData(IssueUpdateFields fieldsDictionary)
            {
                fields = fieldsDictionary;
            }

            public IssueUpdateData()
            {
                fields = new IssueUpdateFields();
            }

            public IssueUpdateFields fields { get; }

            /// <summary>
            /// Returns the first value whose runtime type is JiraSprintFieldValue, or null when
            /// there is none.
            /// </summary>
            public JiraSprintFieldValue GetSprintField() =>
                fields.Select(field => field.Value)
                    .OfType<JiraSprintFieldValue>()
                    .FirstOrDefault();

            /// <summary>
            /// Removes at most one sprint-typed entry per call; with none present it does nothing.
            /// </summary>
            public void RemoveSprintField()
            {
                KeyValuePair<string, JToken>[] jiraSprintFields = fields
                    .Where(field => field.Value is JiraSprintFieldValue)
                    .ToArray();

                if (jiraSprintFields.Any())
                {
                    fields.Remove(jiraSprintFields.First().Key);
                }
            }

            /// <summary>
            /// Merges in place and returns this instance. Dictionary.Add throws on a key already
            /// present, leaving the fields added before that key in place.
            /// </summary>
            public IssueUpdateData AddRange(IssueUpdateData newData)
            {
                foreach (var field in newData.fields)
                {
                    fields.Add(field.Key, field.Value);
                }

                return this;
            }
        }

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(JiraIssueTransitionerService));

        private readonly FieldMapperToJira fieldMapperToJira;
        private readonly IAuthenticationFactory basicAuthenticationFactory;
        private readonly ISelectorFactory selectorFactory;

        /// <summary>
        /// Each dependency is checked eagerly, so a missing one fails at construction rather than
        /// mid-synchronisation.
        /// </summary>
        public JiraIssueTransitionerService(FieldMapperToJira fieldMapperToJira,
            IAuthenticationFactory basicAuthenticationFactory,
            ISelectorFactory selectorFactory)
        {
            this.fieldMapperToJira = fieldMapperToJira ?? throw new ArgumentNullException(nameof(fieldMapperToJira));
            this.basicAuthenticationFactory = basicAuthenticationFactory ?? throw new ArgumentNullException(nameof(basicAuthenticationFactory));
            this.selectorFactory = selectorFactory ?? throw new ArgumentNullException(nameof(selectorFactory));
        }

        /// <returns>true if we transition and update</returns>
        public bool TransitionAndUpdateIssueIfNeeded(
            FieldMappingWithMeta fieldMappingWithMeta,
            Dictionary<string, JiraFieldMeta> jiraFieldsMeta,
            IEnumerable<string> jiraMappedFields,
            JToken issue,
            IItem workItem,
            IssueUpdateData issueUpdateData,
            SynchronizationContext context)
        {
            // Decide whether we need to transition for real
            if (ShouldTransition(fieldMappingWithMeta, jiraFieldsMeta, jiraMappedFields, issue,
                                 workItem, context))
            {
                // Yes, let's transition
                TransitionAndUpdateIssue(jiraFieldsMeta, workItem, issue, issueUpdateData, context);
                // Reached only after TransitionAndUpdateIssue returns normally; any exception it
                // throws reaches the caller instead of a false result.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only the status pseudo-field among the mapped fields is examined. Returns true when some
        /// mapping yields a Jira status whose name differs from the issue's current one. Example:
        /// the issue is "To Do" and the work item's state maps to "In Progress", so the result is
        /// true. A missing mapping or an empty mapped value gives false.
        /// </summary>
        private bool ShouldTransition(
            FieldMappingWithMeta fieldMappingWithMeta,
            Dictionary<string, JiraFieldMeta> jiraFieldsMeta,
            IEnumerable<string> jiraMappedFields,
            JToken issue,
            IItem workItem,
            SynchronizationContext context)
        {
            foreach (var jiraField in jiraMappedFields)
            {
                if ("###TFS4JIRA###.JIRA.Status".Equals(jiraField))
                {
                    // Expects the issue JSON to carry fields.status.name.
                    var issueFields = issue["fields"];
                    var fieldValue = issueFields["status"];
                    var currentJiraValue = fieldValue["name"].Value<string>();

                    var optionalMapping = fieldMappingWithMeta.MappingForJiraField(workItem, issue, jiraField);
                    // ValueUnsafe further down is reached only after IsNone has been ruled out, so
                    // it never unwraps an empty option.
                    if (!optionalMapping.IsNone)
                    {
                        var optJiraValue = fieldMapperToJira.GetJiraFieldValueFromWorkItem(
                            context, optionalMapping.ValueUnsafe(), jiraFieldsMeta, jiraField,
                            workItem, new JiraValue(fieldValue));

                        if (optJiraValue.IsSome)
                        {
                            var itemStateJiraFormat = optJiraValue.ValueUnsafe()["name"].Value<string>();
                            // string.Equals is ordinal and case-sensitive, so "done" and "Done"
                            // count as different statuses.
                            if (!currentJiraValue.Equals(itemStateJiraFormat))
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Loads the issue's edit metadata once; both strategies use it to decide whether
        /// resolution can be written. The history strategy runs first, and the forced one runs only
        /// if it throws. The forced one starts from whatever status Jira holds after any
        /// transitions the first attempt already posted.
        /// </summary>
        private void TransitionAndUpdateIssue(
            Dictionary<string, JiraFieldMeta> jiraFieldsMeta,
            IItem workItem,
            JToken issue,
            IssueUpdateData issueUpdateData,
            SynchronizationContext context)
        {
            IReadOnlyDictionary<string, JiraFieldEditMeta> jiraFieldEditMetas = selectorFactory
                .CreateJiraEditMetaSelector(
                    context.SynchronizationProfile.JiraUrl,
                    context.SynchronizationProfile.JiraUser,
                    context.SynchronizationProfile.JiraPassword,
                    issue["key"].Value<string>())
                .Select();

            try
            {
                TransitionAndUpdateIssueByFollowingWorkItemHistory(jiraFieldsMeta, workItem, issue, issueUpdateData, context,
                    jiraFieldEditMetas);
            }
            catch (Exception e)
            {
                Log.Debug($"Failed to transition Jira issue {issue["key"]} " +
                          $"from TFS work item #{workItem.Id} of type {workItem.TypeName} " +
                          $"which is in {workItem.State} state " +
                          $"using work item history because: {e.Message}");

                try
                {
                    TransitionAndUpdateIssueByForcefullySettingStatus(jiraFieldsMeta, workItem, issue, issueUpdateData, context, jiraFieldEditMetas);
                }
                catch (Exception e2)
                {
                    Log.Debug($"Failed to transition Jira issue {issue["key"]} " +
                              $"from TFS work item #{workItem.Id} " +
                              $"by forcefully setting status: {e2.Message}");

                    // The inner exception is the history-strategy failure (e); the forced-strategy
                    // error appears only in the debug log above.
                    throw new Exception($"Could not transition Jira issue {issue["key"]} " +
                                        $"with data from TFS work item #{workItem.Id} " +
                                        $"of type {workItem.TypeName} " +
                                        $"which is in {workItem.State} state",
                        e);
                }
            }
        }

        /// <summary>
        /// Replays the work item's state changes in Jira. First it finds the last historic state
        /// that maps to the issue's current status. Then it applies each later state in order and
        /// checks that the end result matches the work item's current state. Example: the history
        /// is New, Active, Resolved, Closed and the Jira status maps from Active. The index is then
        /// 1, and Resolved and then Closed are applied.
        /// </summary>
        private void TransitionAndUpdateIssueByFollowingWorkItemHistory(Dictionary<string, JiraFieldMeta> jiraFieldsMeta,
                                                                        IItem workItem, JToken issue, IssueUpdateData issueUpdateData, SynchronizationContext context,
                                                                        IReadOnlyDictionary<string, JiraFieldEditMeta> jiraFieldEditMetas)
        {
            Log.Debug($"Trying to transition Jira issue {issue["key"]} from TFS work item #{workItem.Id} of type {workItem.TypeName} " +
                      $"in state {workItem.State} using issue history following");

            string issueKey = issue["key"].Value<string>();
            List<IRevision> workItemStateHistory = GetWorkItemStateHistory(workItem);

            // With zero or one distinct state there is no earlier state to replay from; the throw
            // sends control to the forced fallback.
            if (workItemStateHistory.Count <= 1)
            {
                throw new Exception("work item has no history of State transitions.");
            }

            JToken issueFields = issue["fields"];
            JToken issueFieldStatus = issueFields["status"];

            Log.Debug(CreatePairPrefix(issue, workItem) + " - FindLastMatchingStatus for: " + issueFieldStatus["name"].Value<string>());

            // FindLastIndex yields -1 when no historic state maps to the current status.
            int lastMatchingStatusIdx = FindLastMatchingStatus(jiraFieldsMeta, issueFieldStatus, workItemStateHistory, context);

            Log.Debug($"{CreatePairPrefix(issue, workItem)} - Found issue with status at index #{lastMatchingStatusIdx}");

            if (lastMatchingStatusIdx < 0)
            {
                throw new ArgumentException(
                    $"no state in history of TFS work item matches current status ({issue["fields"]["status"]["name"].Value<string>()}) in Jira issue; " +
                    "the work item has never been in a state that is mappable to current status of the issue, so no transition is possible");
            }

            // Stays null if the loop never runs, which happens when the last matching index is the
            // final history entry. The target check below then fails and the fallback runs.
            string issueStatusSet = null;
            bool transitionHasFields = false;

            for (int i = lastMatchingStatusIdx + 1; i < workItemStateHistory.Count; i++)
            {
                Log.Debug("Transitioning Jira issue " + issue["key"] + " from TFS state " + workItemStateHistory[i - 1].Status + " to TFS state " +
                          workItemStateHistory[i].Status);

                // The non-short-circuit |= lets every step run. The out value is overwritten on
                // each step, so after the loop it holds the last step's target. The ref token
                // advances so each step compares against the status just set.
                transitionHasFields |= TransitionAndUpdateIssueToStatus(jiraFieldsMeta, issueKey, workItemStateHistory[i],
                    issueUpdateData, context, jiraFieldEditMetas, out issueStatusSet, ref issueFieldStatus);
            }

            // Maps the work item's current State, not the last history entry, so a replay that
            // ends elsewhere is treated as a failure.
            if (!IsIssueInDesiredTargetStatus(jiraFieldsMeta, workItem, issueStatusSet, out string desiredTargetIssueStatus, issueFieldStatus, context))
            {
                throw new Exception($"resulting Jira issue status ({issueStatusSet}) " +
                                    $"differs from desired target value ({desiredTargetIssueStatus})");
            }

            if (transitionHasFields)
            {
                Log.Info("Transitioned and updated Jira issue " + issue["key"] + " with data from TFS work item #" + workItem.Id);
            }
            else
            {
                Log.Info("Transitioned Jira issue " + issue["key"] + " with data from TFS work item #" + workItem.Id);
            }
        }

        /// <summary>
        /// Makes a single jump to the status mapped from the latest distinct state. Enumerable.Last
        /// throws on an empty history, and that exception lands in the caller's catch.
        /// </summary>
        private void TransitionAndUpdateIssueByForcefullySettingStatus(Dictionary<string, JiraFieldMeta> jiraFieldsMeta,
                                                                       IItem workItem, JToken issue, IssueUpdateData issueUpdateData, SynchronizationContext context,
                                                                       IReadOnlyDictionary<string, JiraFieldEditMeta> jiraFieldEditMetas)
        {
            Log.Debug($"Trying to transition Jira issue {issue["key"]} from TFS work item #{workItem.Id} in state {workItem.State} " +
                      $"by forcefully setting status");

            // Starting from null, the current name is null, so the step always counts as a change
            // and always looks for a transition.
            JToken currentIssueStatusSetJToken = null;

            bool transitionHasFields = TransitionAndUpdateIssueToStatus(jiraFieldsMeta, issue["key"].Value<string>(),
                GetWorkItemStateHistory(workItem).Last(), issueUpdateData, context, jiraFieldEditMetas, out string issueStatusSet, ref currentIssueStatusSetJToken);

            if (!IsIssueInDesiredTargetStatus(jiraFieldsMeta, workItem, issueStatusSet, out string desiredTargetIssueStatus, currentIssueStatusSetJToken, context ))
            {
                throw new Exception($"resulting Jira issue status ({issueStatusSet}) " +
                                    $"differs from desired target value ({desiredTargetIssueStatus})");
            }

            if (transitionHasFields)
            {
                Log.Info("Transitioned and updated Jira issue " + issue["key"] + " with data from TFS work item #" + workItem.Id);
            }
            else
            {
                Log.Info("Transitioned Jira issue " + issue["key"] + " with data from TFS work item #" + workItem.Id);
            }
        }

        /// <summary>
        /// Maps one revision's state to a Jira status and compares it with the status in the ref
        /// token. The token is advanced even when nothing changes. Otherwise it finds a transition
        /// available now that reaches the target name and builds the body. Fields the transition
        /// screen lacks are sent in a separate update. Returns true only when such leftover fields
        /// exist.
        /// </summary>
        private bool TransitionAndUpdateIssueToStatus(Dictionary<string, JiraFieldMeta> jiraFieldsMeta, string issueKey,
                                                      IRevision revision, IssueUpdateData issueUpdateData, SynchronizationContext context,
                                                      IReadOnlyDictionary<string, JiraFieldEditMeta> jiraFieldsEditMetas, out string issueStatusSet,
                                                      ref JToken currentIssueStatusSetJToken)
        {
            issueStatusSet = null;

            var issueStatusSetToken = fieldMapperToJira.GetJiraFieldValue(context,
                                    context.SyncProfile.FieldMappings,
                                    jiraFieldsMeta,
                                    "###TFS4JIRA###.JIRA.Status", revision.Status,
                                    new JiraValue(currentIssueStatusSetJToken),
                                    FieldMapperToJiraDefaultBehavior.Unspecified)
                                    ;
            // No mapping for this state means no target status, so this step fails.
            if (issueStatusSetToken is null)
            {
                throw new ArgumentException(
                    "Could not get Jira status from Work Item state \"" + revision.Status + "\" to trantition issue \"" + issueKey + "\" to it");
            }

            // A null token gives a null current name, which never equals a mapped name.
            var currentIssueStatusSet = currentIssueStatusSetJToken?["name"].Value<string>();
            issueStatusSet = issueStatusSetToken["name"].Value<string>();

            bool changeRequired = !string.Equals(currentIssueStatusSet, issueStatusSet);

            Log.Debug($"Issue #{issueKey} - Current status ({currentIssueStatusSet}) needs transform toward ({issueStatusSet})");

            // Advanced before the early return, so a skipped step still becomes the comparison
            // point for the next revision.
            currentIssueStatusSetJToken = issueStatusSetToken;

            if (!changeRequired)
            {
                Log.Debug("Current and target status of issue \"" + issueKey + "\" are the same (\"" + currentIssueStatusSet + "\"). Skipping.");
                return false;
            }

            var transitionToState = GetTransitionToState(issueKey, issueStatusSet, context);
            if (issueStatusSet is null || transitionToState is null)
            {
                throw new ArgumentException("No transition to status \"" + issueStatusSet + "\" for Jira issue " + issueKey + " found");
            }

            var resolution = GetJiraResolutionMappedValue(jiraFieldsMeta, jiraFieldsEditMetas, revision, context);
            var postData = GetTransitionIssuePostData(issueUpdateData, resolution, transitionToState, jiraFieldsMeta,
                out var dataToUpdateBeyondTransition);

            // The leftover set loses resolution when the edit screen lacks it or marks it
            // read-only. The set object stays non-null even if resolution was its only field.
            if (dataToUpdateBeyondTransition != null
                && dataToUpdateBeyondTransition.fields
                    .ContainsKey("resolution")
                && ResolutionIsNotPresentOnScreenOrNotEditable(jiraFieldsEditMetas))
            {
                Log.Warn("Jira’s issue does not contain 'resolution' field. It could have been hidden from Jira screens.");
                dataToUpdateBeyondTransition.fields.Remove("resolution");
            }
                        
            // Ordinal match on the target name. For this status the leftover fields are written
            // first, while the issue still has its previous status, and the transition is posted
            // afterwards. Every other status transitions first and then updates.
            if ("Closed".Equals(issueStatusSet))
            {
                if (dataToUpdateBeyondTransition != null)
                {
                    Log.Debug("Need to update some fields in Jira issue beyond transition. Using Default Screen for this purpose.");

                    JiraService.UpdateIssue(context.SyncProfile.JiraUrl,
                        context.SyncProfile.JiraUser,
                        context.SyncProfile.JiraPassword,
                        issueKey, dataToUpdateBeyondTransition);
                }

                TransitionIssue(issueKey, postData, context);
            }
            else
            {
                TransitionIssue(issueKey, postData, context);

                if (dataToUpdateBeyondTransition != null)
                {
                    Log.Debug("Need to update some fields in Jira issue beyond transition. Using Default Screen for this purpose.");

                    JiraService.UpdateIssue(context.SyncProfile.JiraUrl,
                        context.SyncProfile.JiraUser,
                        context.SyncProfile.JiraPassword,
                        issueKey, dataToUpdateBeyondTransition);
                }
            }

            // Reports whether a separate update was sent, which only changes the log wording in
            // the callers.
            return dataToUpdateBeyondTransition != null;
        }

        /// <summary>
        /// Returns null when no mapping targets the resolution pseudo-field, so no resolution is
        /// added to the body.
        /// </summary>
        private JToken GetJiraResolutionMappedValue(Dictionary<string, JiraFieldMeta> jiraFieldsMeta,
                                                    IReadOnlyDictionary<string, JiraFieldEditMeta> fieldEditMetas,
                                                    IRevision revision, SynchronizationContext context)
        {
            var fieldsMappedToResolution = FieldsMappedToResolution(context.SyncProfile.FieldMappings);
            if (!fieldsMappedToResolution.Any())
            {
                return null;
            }

            return GetResolutionOrNull(jiraFieldsMeta, revision, context, fieldsMappedToResolution);
        }

        private JToken GetResolutionOrNull(Dictionary<string, JiraFieldMeta> jiraFieldsMeta,
                                           IRevision revision, SynchronizationContext context,
                                           IEnumerable<FieldMapping> fieldsMappedToResolution)
        {
            // Reads the chosen TFS field from this revision. A null field value yields a null
            // resolution.
            var tfsResolutionMapping = GetFirstMappingForResolution(fieldsMappedToResolution);
            var tfsResolutionValue = revision.GetFieldValue(tfsResolutionMapping.TfsField);

            if (tfsResolutionValue != null)
            {
                return fieldMapperToJira.GetJiraFieldValue(context, context.SyncProfile.FieldMappings, jiraFieldsMeta,
                    "###TFS4JIRA###.JIRA.Resolution", tfsResolutionValue,
                    JiraValue.NULL_VALUE,
                    FieldMapperToJiraDefaultBehavior.NoEmpty);
            }

            return null;
        }

        /// <summary>
        /// Prefers the first mapping flagged IsDefault, otherwise the first one. The caller has
        /// already checked the sequence is non-empty, so First cannot throw here. The warning is
        /// logged whenever there is more than one mapping, default or not.
        /// </summary>
        private static FieldMapping GetFirstMappingForResolution(IEnumerable<FieldMapping> fieldsMappedToResolution)
        {
            var mappings = fieldsMappedToResolution.ToArray();

            var tfsResolutionMapping = mappings
                .Where(x => x.IsDefault)
                .FirstOrDefault() ?? mappings.First();

            if (mappings.Length > 1)
            {
                Log.Warn("Multiple fields in TFS/Azure DevOps are mapped to Jira Resolution field. First default value will be used: " +
                         tfsResolutionMapping.TfsField);
            }

            return tfsResolutionMapping;
        }

        /// <summary>
        /// True when resolution is absent from the edit metadata or present but not editable.
        /// </summary>
        private bool ResolutionIsNotPresentOnScreenOrNotEditable(
            IReadOnlyDictionary<string, JiraFieldEditMeta> fieldEditMetas)
        {
            return !fieldEditMetas.ContainsKey("resolution") ||
                   !fieldEditMetas["resolution"].IsEditable;
        }

        /// <summary>
        /// Scans the history from the end, mapping each state to a Jira status with the current
        /// status as the existing value, and compares names. Example: history New, Active, Resolved
        /// with Jira at "In Progress", where Active maps to "In Progress", returns 1.
        /// </summary>
        private int FindLastMatchingStatus(Dictionary<string, JiraFieldMeta> jiraFieldsMeta, JToken currentJiraStatus, List<IRevision> workItemStatusHistory, SynchronizationContext context)
        {
            return workItemStatusHistory.FindLastIndex(s =>
            {
                var statusValue = fieldMapperToJira.GetJiraFieldValue(context, context.SyncProfile.FieldMappings, jiraFieldsMeta,
                                                        "###TFS4JIRA###.JIRA.Status", s.Status, new JiraValue(currentJiraStatus),
                                                        FieldMapperToJiraDefaultBehavior.Unspecified);

                return string.Equals(currentJiraStatus["name"].Value<string>(), statusValue["name"].Value<string>());
            });
        }

        /// <summary>
        /// Asks Jira for the transitions open from the issue's present status. The fields are
        /// expanded because GetValidFieldsForTransition reads each transition's fields object. The
        /// tick count makes each request URL different. Returns the first transition whose target
        /// name matches exactly, or null.
        /// </summary>
        private JToken GetTransitionToState(string issueKey, string issueStatus, SynchronizationContext context)
        {
            var profile = context.SynchronizationProfile;
            var basicAuthentication = basicAuthenticationFactory.CreateAuthenticationForJira(profile);
            var transitions = ((JToken)JsonService.GetJson(context.SyncProfile.JiraUrl + "/rest/api/latest/issue/" + issueKey + "/transitions?expand=transitions.fields&_=" + DateTime.Now.Ticks, basicAuthentication, null)
                )["transitions"];

            return transitions.FirstOrDefault(t => t["to"]["name"].Value<string>().Equals(issueStatus));
        }

        /// <summary>
        /// Builds the anonymous transition body, either with the transition id alone or with the id
        /// plus accepted fields. With neither update data nor resolution, the body carries only the
        /// id. Fields the transition cannot take come back through the out parameter.
        /// </summary>
        private static object GetTransitionIssuePostData(IssueUpdateData issueData, JToken resolution, JToken transition,
            Dictionary<string, JiraFieldMeta> jiraFieldsMeta,
            out IssueUpdateData dataToUpdateBeyondTransition)
        {
            dataToUpdateBeyondTransition = null;
            string transitionId = transition["id"].Value<string>();

            if (issueData == null && resolution == null)
            {
                return new { transition = new { id = transitionId } };
            }

            string resolutionJiraFieldName = FieldMapper.ToJiraRealFieldName("###TFS4JIRA###.JIRA.Resolution");

            if (issueData == null)
            {
                // With no update data, a new field set holding only the resolution is built.
                issueData = new IssueUpdateData(new IssueUpdateFields { [resolutionJiraFieldName] = resolution });
            }
            else
            {
                // Writes into the caller's update data, even a null value, so the key stays there
                // for later history steps and after this call.
                issueData.fields[resolutionJiraFieldName] = resolution;
            }
            
            var transitionIssueFields =
                GetValidFieldsForTransition(transition, issueData.fields, jiraFieldsMeta, out dataToUpdateBeyondTransition);

            if (transitionIssueFields != null)
            {
                return new { transition = new { id = transitionId }, fields = transitionIssueFields };
            }

            return new { transition = new { id = transitionId } };
        }

        /// <summary>
        /// Splits fields into those the transition screen accepts and those needing a separate
        /// update. Null keys and a null resolution are dropped. Fields whose metadata marks them as
        /// sprint fields are dropped from both sets. Example: with summary on the screen and a
        /// sprint-typed value elsewhere, summary is accepted and the sprint value is rejected.
        /// </summary>
        private static IssueUpdateFields GetValidFieldsForTransition(JToken transition, IssueUpdateFields fields,
            Dictionary<string, JiraFieldMeta> jiraFieldsMeta,
            out IssueUpdateData rejected)
        {
            IssueUpdateFields resultingFields = new IssueUpdateFields();
            IssueUpdateData rejectedNullValues = new IssueUpdateData();

            foreach (var field in fields)
            {
                if (field.Key == null)
                {
                    continue;
                }

                if (field.Key.Equals("resolution") && field.Value == null)
                {
                    continue;
                }

                if (jiraFieldsMeta.ContainsKey(field.Key))
                {
                    // The null-conditional tolerates a metadata entry whose value is null and
                    // treats it as not a sprint field.
                    bool isSprintField = jiraFieldsMeta[field.Key]?.IsSprintField ?? false;
                    if (isSprintField)
                    {
                        continue;
                    }
                }

                // Requires the transition JSON to have been fetched with expanded fields. Keys
                // missing from it are deferred to the separate update.
                if (transition["fields"][field.Key] is null || field.Value is JiraSprintFieldValue)
                {
                    rejectedNullValues.fields[field.Key] = field.Value;
                }
                else
                {
                    resultingFields[field.Key] = field.Value;
                }
            }

            // Empty sets become null; callers test for null rather than for an empty set.
            rejected = rejectedNullValues.fields.Count > 0 ? rejectedNullValues : null;

            return resultingFields.Count > 0 ? resultingFields : null;
        }

        /// <summary>
        /// Posts the body to the issue's transitions endpoint. Jira answers a successful transition
        /// with 204 No Content, which is passed as the expected status.
        /// </summary>
        private void TransitionIssue(string issueKey, object post, SynchronizationContext context)
        {
            var profile = context.SynchronizationProfile;
            var basicAuthentication = basicAuthenticationFactory.CreateAuthenticationForJira(profile);
            JsonService.PostJson(context.SyncProfile.JiraUrl + "/rest/api/latest/issue/" + issueKey + "/transitions", basicAuthentication, post,
                HttpStatusCode.NoContent, null);
        }

        /// <summary>
        /// Collapses runs of revisions with the same status. The lazy Where reads prev, which the
        /// foreach updates only for kept items, so each revision is compared with the last kept
        /// status. Example: New, New, Active, Active, New becomes New, Active, New, keeping the
        /// non-adjacent repeat.
        /// </summary>
        private static List<IRevision> GetWorkItemStateHistory(IItem workItem)
        {
            Log.Debug($"Item #{workItem.Id} - Size of history is {workItem.RevisionCollection.Count()}");

            string prev = null;
            var history = new List<IRevision>();
            var items = workItem.RevisionCollection.Where(s =>
            {
                //filter only for status changes
                return prev == null || prev != s.Status;
            });
            foreach (var item in items)
            {
                prev = item.Status;
                history.Add(item);
            }
            
            Log.Debug($"Item #{workItem.Id} - Work item state history: {string.Join(",",history.Select(x => x.Status)) }");
            
            return history;
        }

        /// <summary>
        /// Maps the work item's current State to a Jira status name and compares it ordinally with
        /// the status reached. A null reached status always gives false.
        /// </summary>
        private bool IsIssueInDesiredTargetStatus(Dictionary<string, JiraFieldMeta> jiraFieldsMeta,
                                                  IItem workItem,
                                                  string currentIssueStatus,
                                                  out string desiredTargetIssueStatus,
                                                  JToken currentJiraStatusJToken,
                                                  SynchronizationContext context)
        {
            var itemStateJiraFormat = fieldMapperToJira.GetJiraFieldValue(context,
                context.SyncProfile.FieldMappings, jiraFieldsMeta,
                "###TFS4JIRA###.JIRA.Status", workItem.State,
                new JiraValue(currentJiraStatusJToken),
                FieldMapperToJiraDefaultBehavior.Unspecified);

            desiredTargetIssueStatus = itemStateJiraFormat["name"].Value<string>();

            return desiredTargetIssueStatus.Equals(currentIssueStatus);
        }

        private static string CreatePairPrefix(JToken issue, IItem workItem)
        {
            return $"Issue #{issue["key"]} and item #{workItem.Id}";
        }

        /// <summary>
        /// Exact ordinal match on the pseudo-field name. The result is lazy, so Any and the later
        /// ToArray each enumerate the mappings.
        /// </summary>
        private IEnumerable<FieldMapping> FieldsMappedToResolution(IEnumerable<FieldMapping> mappings)
        {
            return mappings.Where(m => m.JiraField == "###TFS4JIRA###.JIRA.Resolution");
        }
    }
}
