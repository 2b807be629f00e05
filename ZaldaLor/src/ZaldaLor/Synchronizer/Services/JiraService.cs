/*
 * Talks to Jira's REST API for a synchronization profile. It pages through issues matched by a
 * time-windowed JQL query, creates, updates, links, unlinks and deletes issues from TFS work
 * items, posts worklogs, stores comment pairings in an issue property, checks licences, and builds
 * and caches field metadata. Creating an issue runs CreateIssue, writes the new key into the work
 * item and saves it, and deletes the Jira issue if that save fails. It then goes through
 * UpdateIssue, which has to read that key back from the work item. Field and user metadata are
 * cached per Jira URL and project for a configurable number of seconds and handed out as copies.
 * The TFS, synchronization and subtask services arrive through settable properties and must be
 * assigned before the creation paths use them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Caching;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NodaTime;
using ZaldaLor.Synchronizer.Analytics;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Db;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Mapping;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Services.Selectors;
using ZaldaLor.Synchronizer.Services.Selectors.Meta;
using ZaldaLor.Synchronizer.Services.Analytics;
using ZaldaLor.Synchronizer.Services.FieldMeta;
using ZaldaLor.Synchronizer.Tfs4jira2.Models.Jira;
using ZaldaLor.Synchronizer.Tfs4jira2.Queries;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources;
using LazyCache;
using System.Reactive.PlatformServices;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using ZaldaLor.Synchronizer.Tfs4jira2;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Services
{
    public class JiraService : IJiraService
    {
        /// <summary>
        /// Path prefix of Jira's REST API; request URLs here are built as the Jira base URL plus
        /// this prefix plus a resource name.
        /// </summary>
        public const string Api = "/rest/api/latest/";
        /// <summary>
        /// Reads and writes the Jira issue key kept in a work item, either in its history text or
        /// in a custom field, depending on the profile.
        /// </summary>
        private readonly TfsSynchronizedIssueCaster tfsSynchronizedIssueCaster = new TfsSynchronizedIssueCaster();
        private readonly IRealtimeSynchronizationAnalyticsService realtimeSynchronizationAnalyticsService;
        private readonly IConfigService configService;
        private readonly AllInOneValueCaster allInOneValueCaster;
        private readonly FieldMapperToJira fieldMapperToJira;
        private readonly IJiraSprintService jiraSprintService;
        private readonly IJiraIssueTransitionerService jiraIssueTransitionerService;
        private readonly IInitialSyncLogService initialSyncLogService;
        private readonly IAuthenticationFactory basicAuthenticationFactory;
        private readonly ISelectorFactory selectorFactory;
        private readonly IJiraFieldClauseNameProvider jiraFieldClauseNameProvider;
        private readonly IProjectsSelectorFactory projectsSelectorFactory;
        private readonly ISystemClock systemClock;
        /// <summary>
        /// Shared cache holding field and user metadata under keys built from the Jira URL and
        /// project, so profiles pointing at the same project share entries.
        /// </summary>
        private readonly IAppCache cache;
        private readonly IJqlBuilder jqlBuilder;
        /// <summary>
        /// Lifetime in seconds of cached metadata entries. It is read once in the constructor from
        /// the jiraMetaDataTTL configuration key and defaults to 300, five minutes.
        /// </summary>
        private readonly int maxFieldsMetadataTtl;
        private static readonly ILog Log = LogManager.GetLogger(typeof(JiraService));
        /// <summary>
        /// Name of the Jira issue property under which the list of paired comment ids is stored.
        /// </summary>
        private const string CommentsProperty = "com.spartez.tfs4jira.commentpairs";
        private const int MAX_FIELDSMETADATA_CACHE_AGE_IN_SECONDS_DEFAULT = 5 * 60;
        private const string MAX_FIELDSMETADATA_CACHE_AGE_IN_SECONDS_CONFIG_KEY = "jiraMetaDataTTL";

        /// <summary>
        /// Deserializer for search responses; with DateParseHandling.None, date strings in the JSON
        /// stay strings instead of becoming DateTime values.
        /// </summary>
        private static readonly JsonSerializer serializer = new JsonSerializer
        {
            DateParseHandling = DateParseHandling.None
        };

        /// <summary>
        /// Assigned after construction rather than through the constructor, so it is null until
        /// set; CreateJiraIssueFromTfs calls it to save the work item.
        /// </summary>
        public ITfsService TfsService { get; set; }

        public ISyncProfileService ProfileService { get; set; }

        /// <summary>
        /// Used by EnsureParentExists to synchronize a parent work item that has no Jira issue yet;
        /// must be assigned before subtasks are created.
        /// </summary>
        public ISynchronizationService SynchronizationService { get; set; }
    
        /// <summary>
        /// Consulted by PrepareJiraIssueModelForNewIssue to find out whether a work item is mapped
        /// as a subtask of a parent work item.
        /// </summary>
        public ISubtaskSynchronizationService SubtasksSynchronizer { get; set; }

        /// <summary>
        /// Every dependency is checked for null up front, so a missing registration fails at
        /// construction rather than in the middle of a synchronization.
        /// </summary>
        public JiraService(IJqlBuilder jqlBuilder,
                           IConfigService configService,
                           AllInOneValueCaster allInOneValueCaster,
                           FieldMapperToJira fieldMapperToJira,
                           IJiraSprintService jiraSprintService,
                           IJiraIssueTransitionerService jiraIssueTransitionerService,
                           IInitialSyncLogService initialSyncLogService,
                           IRealtimeSynchronizationAnalyticsService realtimeSynchronizationAnalyticsService,
                           IAuthenticationFactory basicAuthenticationFactory,
                           ISelectorFactory selectorFactory,
                           IJiraFieldClauseNameProvider jiraFieldClauseNameProvider,
                           IProjectsSelectorFactory projectsSelectorFactory,
                           ISystemClock systemClock,
                           IAppCache cache)
        {
            this.jqlBuilder = jqlBuilder ?? throw new ArgumentNullException(nameof(jqlBuilder));
            this.configService = configService ?? throw new ArgumentNullException(nameof(configService));
            this.allInOneValueCaster = allInOneValueCaster ?? throw new ArgumentNullException(nameof(allInOneValueCaster));
            this.fieldMapperToJira = fieldMapperToJira ?? throw new ArgumentNullException(nameof(fieldMapperToJira));
            this.jiraSprintService = jiraSprintService ?? throw new ArgumentNullException(nameof(jiraSprintService));
            this.jiraIssueTransitionerService = jiraIssueTransitionerService ?? throw new ArgumentNullException(nameof(jiraIssueTransitionerService));
            this.initialSyncLogService = initialSyncLogService ?? throw new ArgumentNullException(nameof(initialSyncLogService));
            this.realtimeSynchronizationAnalyticsService = realtimeSynchronizationAnalyticsService ??
                                                          throw new ArgumentNullException(nameof(realtimeSynchronizationAnalyticsService));
            this.basicAuthenticationFactory = basicAuthenticationFactory ?? throw new ArgumentNullException(nameof(basicAuthenticationFactory));
            this.selectorFactory = selectorFactory ?? throw new ArgumentNullException(nameof(selectorFactory));
            this.jiraFieldClauseNameProvider = jiraFieldClauseNameProvider ?? throw new ArgumentNullException(nameof(jiraFieldClauseNameProvider));
            this.projectsSelectorFactory = projectsSelectorFactory ?? throw new ArgumentNullException(nameof(projectsSelectorFactory));
            this.systemClock = systemClock ?? throw new ArgumentNullException(nameof(systemClock));
            this.cache = cache ?? throw new ArgumentNullException(nameof(cache));
            // The TTL is read only here; a later configuration change has no effect on this
            // instance.
            this.maxFieldsMetadataTtl = configService.Get(MAX_FIELDSMETADATA_CACHE_AGE_IN_SECONDS_CONFIG_KEY,
                                                          MAX_FIELDSMETADATA_CACHE_AGE_IN_SECONDS_DEFAULT);
        }

        /// <summary>
        /// Open-ended variant. DateTime.MaxValue as the upper bound means no older-than limit, and
        /// AppendIssuesToSyncAsync leaves that sentinel unadjusted.
        /// </summary>
        public async Task<IEnumerable<JToken>> GetAllIssuesToSyncAsync(DateTime newerThan,
                                                                       SynchronizationContext context,
                                                                       CancellationToken cancellationToken)
        {
            return await GetAllIssuesToSyncAsync(newerThan, DateTime.MaxValue, context, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Pages through the search results ten at a time until the collected count reaches the
        /// total Jira reports. For a total of 23, the pages start at 0, 10 and 20, giving counts of
        /// 10, 20 and 23, and the loop ends after the third call.
        /// </summary>
        public async Task<IEnumerable<JToken>> GetAllIssuesToSyncAsync(DateTime newerThan,
                                                                       DateTime olderThan,
                                                                       SynchronizationContext context,
                                                                       CancellationToken cancellationToken)
        {
            List<JToken> issues = new List<JToken>();
            int startAt = 0;
            while (await AppendIssuesToSyncAsync(issues, newerThan, olderThan, startAt, 10, context, cancellationToken).ConfigureAwait(false))
            {
                startAt += 10;
            }
            Log.Debug($"Found {issues.Count} issue(s) to sync");
            return issues;
        }

        /// <summary>
        /// Fetches one page into the shared list and reports whether more issues remain. It
        /// compares Jira's total with everything accumulated so far, not with this page alone.
        /// </summary>
        private async Task<bool> AppendIssuesToSyncAsync(List<JToken> issuesToSync,
                                                         DateTime newerThan,
                                                         DateTime olderThan,
                                                         int startAt,
                                                         int maxResults,
                                                         SynchronizationContext context,
                                                         CancellationToken cancellationToken)
        {
            // Both cutoffs are converted from the local clock into the Jira user's time zone on
            // every page, and each conversion makes its own REST calls. MaxValue passes through
            // untouched so the query still treats it as no upper bound.
            DateTime correctedNewerThan = AdjustCutoffTime(newerThan, context);
            DateTime correctedOlderThan = olderThan != DateTime.MaxValue ? AdjustCutoffTime(olderThan, context) : DateTime.MaxValue;
            JToken searchResult = await QueryAsync(
                                                   startAt,
                                                   maxResults,
                                                   correctedNewerThan,
                                                   correctedOlderThan,
                                                   context,
                                                   cancellationToken
                                                  ).ConfigureAwait(false);

            // The total is the number of issues matching the JQL across all pages, not the size of
            // this page.
            int total = int.Parse(searchResult["total"].ToString());
            IEnumerable<JToken> issues = ((IEnumerable<JToken>)searchResult["issues"]).Select(issue => issue.Value<JToken>());
            issuesToSync.AddRange(issues);
            return total > issuesToSync.Count;
        }

        /// <summary>
        /// Returns the work item id stored in the profile's Jira custom field, but only when it
        /// parses as an integer. A missing field or an empty value gives null. Text such as "abc"
        /// gives null with a warning, while "123" comes back as "123".
        /// </summary>
        public string GetTfsWorkItemIdFromIssue(JToken issue, SyncProfile syncProfile)
        {
            JToken field = issue["fields"][syncProfile.JiraTfsCustomFieldId];
            string tfsField = null;
            if (field == null)
            {
                Log.Debug("Custom field " + syncProfile.JiraTfsCustomFieldId + " not found in Jira in issue " + issue["key"].Value<string>());
                return null;
            }

            tfsField = field.Value<string>();
            if (string.IsNullOrEmpty(tfsField))
            {
                return null;
            }
            if (!int.TryParse(tfsField, out _))
            {
                Log.Warn(
                         "Custom field " + syncProfile.JiraTfsCustomFieldId +
                         " in issue " + issue["key"].Value<string>() +
                         " contains invalid (non-number) value: \"" + tfsField + "\""
                        );
                return null;
            }
            return tfsField;
        }

        /// <summary>
        /// The GETs here append a "_" parameter set to the current tick count, so each URL is
        /// unique and an HTTP cache cannot answer it with an earlier response.
        /// </summary>
        public JToken GetServerInfo(SyncProfile profile)
        {
            var auth = basicAuthenticationFactory.CreateAuthenticationForJira(profile);
            return JsonService.GetJson(profile.JiraUrl + Api + "serverInfo" + "?_" + "=" + DateTime.Now.Ticks, auth);
        }
        
        /// <summary>
        /// Fetches the issue with rendered fields and changelog expanded; GetIssueForProfile below
        /// sends the same request but can be overridden.
        /// </summary>
        public JToken GetIssue(string issueKey, SyncProfile syncProfile)
        {
            var auth = basicAuthenticationFactory.CreateAuthenticationForJira(syncProfile);
            return JsonService.GetJson(syncProfile.JiraUrl + Api + "issue" + "/" + issueKey + "?expand=renderedFields,changelog" + "&_" + "=" + DateTime.Now.Ticks, auth);
        }
        public virtual JToken GetIssueForProfile(string issueKey, SyncProfile profile)
        {
            IAuthentication auth = basicAuthenticationFactory.CreateAuthenticationForJira(profile);
            return JsonService.GetJson(profile.JiraUrl + Api + "issue" + "/" + issueKey + "?expand=renderedFields,changelog" + "&" + "_" + "=" + DateTime.Now.Ticks, auth);
        }

        /// <summary>
        /// Creates the Jira issue, records its key in the work item, saves the work item, then runs
        /// a full UpdateIssue. The key must be saved before that last step, because UpdateIssue
        /// reads it back from the work item and throws when it is missing.
        /// </summary>
        public string CreateJiraIssueFromTfs(IItem workItem, bool noSubtaskSync, out List<Tuple<string, int>> createdSubs, SynchronizationContext context, CancellationToken cancellationToken)
        {
            Log.Debug($"Creating issue for work item #{workItem.Id}...");
            string issueKey = CreateIssue(workItem, noSubtaskSync, out createdSubs, context, cancellationToken)[
                                 "key"
                             ]
                             .Value<string>();

            Log.Debug($"Saving Jira issue key in work item #{workItem.Id}...");
            // Only sets the key on the in-memory work item; it reaches TFS when
            // ValidateAndSaveWorkItem succeeds.
            SaveJiraIssueKeyInWorkItem(issueKey, workItem, context.SyncProfile);

            bool useHistory = context.SyncProfile.UseTfsHistory;
            try
            {
                Log.Debug($"Validating and saving work item #{workItem.Id}...");
                TfsService.ValidateAndSaveWorkItem(workItem, context, cancellationToken);
                string message = $"Linked TFS work item #{workItem.Id} with Jira issue {issueKey}";
                Log.Info(useHistory
                             ? message + " (history set)"
                             : message + " (custom field value set)");
            }
            catch (Exception e)
            {
                // Without a saved work item the new Jira issue would be linked to nothing, so it
                // is deleted. A failed delete is only logged by TryDeleteJiraIssue, and the save
                // error is rethrown wrapped.
                Log.Debug($"Deleting Jira issue {issueKey} (work item pair #{workItem.Id}) due to an error", e);
                TryDeleteJiraIssue(issueKey, context.SyncProfile);

                var message = $"Error linking TFS work item #{workItem.Id} with Jira issue key {issueKey}" +
                              (useHistory
                                   ? " (error setting history)"
                                   : " (error setting custom field value)");
                throw new Exception($"{message}", e);
            }

            Log.Debug($"Updating Jira issue {issueKey} to match the work item #{workItem.Id}...");
            // Runs the regular update path on the new issue, including the transition check that
            // the creation request does not make.
            this.UpdateIssue(workItem, context);

            return issueKey;
        }

        /// <summary>
        /// In history mode the key is embedded in a history comment text; otherwise it goes into
        /// the work item field named by the profile.
        /// </summary>
        private void SaveJiraIssueKeyInWorkItem(string issueKey, IItem workItem, SyncProfile syncProfile)
        {
            if (syncProfile.UseTfsHistory)
            {
                workItem.History = tfsSynchronizedIssueCaster.CreateCommentTextContainingIssueKey(issueKey, syncProfile);
            }
            else
            {
                workItem.Fields[syncProfile.TfsJiraCustomFieldName] = issueKey;
            }
        }

        /// <summary>
        /// Best-effort deletion used while recovering from another error: any exception is logged
        /// and swallowed so the caller can report the original failure.
        /// </summary>
        private void TryDeleteJiraIssue(string issueKey, SyncProfile syncProfile)
        {
            try
            {
                DeleteIssue(issueKey, syncProfile);
            }
            catch (Exception deleteException)
            {
                Log.ErrorFormat("There was a problem with deleting Jira issue: " + deleteException.Message);
            }
        }

        /// <summary>
        /// Posts the new issue, then in order moves it to a sprint, posts TFS time spent as a
        /// worklog, creates an empty comment-pair property when comment sync is on, and raises the
        /// analytics event. createdSubs is filled only when a parent had to be synchronized first.
        /// </summary>
        private JContainer CreateIssue(IItem workItem, bool noSubtaskSync, out List<Tuple<string, int>> createdSubs, SynchronizationContext context, CancellationToken cancellationToken)
        {
            createdSubs = null;
            double tfsTimeSpent;
            string jiraIssueKey;
            JContainer createdIssue;
            try
            {
                string url = context.SyncProfile.JiraUrl + Api + "issue" + "?_" + "=" + DateTime.Now.Ticks;
                var data = PrepareJiraIssueModelForNewIssue(workItem, noSubtaskSync, out createdSubs, out tfsTimeSpent, context, cancellationToken);
                // The sprint value is taken out of the payload before posting and applied
                // afterwards through the sprint service. A failure there is only a warning and
                // does not undo the creation.
                var sprintDetails = data.GetSprintField();
                data.RemoveSprintField();
                logDebugInfoOfDataForNewIssue(data);
                var synchronizationProfile = context.SynchronizationProfile;
                // Authentication comes from the context's SynchronizationProfile while the URL
                // comes from its SyncProfile.
                var authentication = basicAuthenticationFactory.CreateAuthenticationForJira(synchronizationProfile);
                // Only 201 Created counts as success; the response body carries the new issue's
                // key.
                createdIssue = JsonService.PostJson(url, authentication, data, HttpStatusCode.Created);
                jiraIssueKey = createdIssue["key"].Value<string>();

                Log.Info($"Created Jira issue {jiraIssueKey} from work item #{workItem.Id} of {workItem.TypeName} type which is in {workItem.State} state");

                TryAddIssueToSprint(sprintDetails, jiraIssueKey, context.SyncProfile);
            }
            catch (Exception exception)
            {
                // Wraps any failure from building the payload, posting or sprint handling with the
                // work item's id, type and state.
                throw new Exception(
                                    $"Error creating Jira issue from work item #{workItem.Id} of {workItem.TypeName} type " +
                                    "which is in " + workItem.State + " state",
                                    exception
                                   );
            }
            // Runs outside the try above, so its own exception, already wrapped with the issue
            // key, propagates as is. calculateNewEstimate is false, so the worklog leaves the
            // remaining estimate alone.
            MaybeUpdateIssueLoggedTime(tfsTimeSpent, jiraIssueKey, workItem.Id, false, context.SyncProfile);

            try
            {
                // Writes an empty pair list so the property exists from the start; with comment
                // sync disabled no property is created.
                if (context.SyncProfile.CommentSyncDirection != SyncRelationship.Disabled)
                    SaveCommentMappingFor(jiraIssueKey, new List<KeyValuePair<int, int>>(), context.SyncProfile);
            }
            catch (Exception exception)
            {
                throw new Exception("Error creating comment mapping for Jira issue " + jiraIssueKey, exception);
            }

            realtimeSynchronizationAnalyticsService.IssueCreatedEvent();
            return createdIssue;
        }

        /// <summary>
        /// Runs the JQL with maxResults of 1 just to read the total count. Only
        /// HttpRequestException becomes a failed result; other exceptions reach the caller.
        /// </summary>
        public async Task<TestQueryResult> TestJqlAsync(SyncProfile profile, string jqlQuery)
        {
            Log.Debug("TestJqlAsync started for '" + jqlQuery + "'");
            var auth = basicAuthenticationFactory.CreateAuthenticationForJira(profile);
            try
            {
                JContainer jqlFilter = await RequestJqlFilterAsync(profile, auth, jqlQuery).ConfigureAwait(false);
                int results = jqlFilter["total"].Value<int>();
                Log.Debug("TestJqlAsync finished for '" + jqlQuery + "'");
                return TestQueryResult.Successful(this.GetJqlResultsUrl(profile, jqlQuery), results);
            }
            catch (HttpRequestException e)
            {
                return TestQueryResult.Failed(e.Message);
            }
        }

        /// <summary>
        /// Posts to the search endpoint and accepts only 200 OK; the nested using blocks dispose
        /// the JSON reader, stream reader and stream in reverse order.
        /// </summary>
        private async Task<JContainer> RequestJqlFilterAsync(SyncProfile profile, IAuthentication auth, string jqlQuery)
        {
            using (Stream stream = await RestClient.Request(
                                                            HttpMethod.Post,
                                                            profile.JiraUrl + Api + "search",
                                                            new { jql = jqlQuery, maxResults = 1 },
                                                            new[] {HttpStatusCode.OK},
                                                            auth
                                                           ).ConfigureAwait(false))
            using (var sr = new StreamReader(stream))
            using (var reader = new JsonTextReader(sr))
            {
                return serializer.Deserialize<JContainer>(reader);
            }
        }

        /// <summary>
        /// Builds the issue navigator link returned to the caller of TestJqlAsync, with the JQL
        /// appended as given.
        /// </summary>
        private string GetJqlResultsUrl(SyncProfile profile, string jqlQuery)
        {
            return profile.JiraUrl + "/issues/?jql=" + jqlQuery;
        }

        /// <summary>
        /// Logs each outgoing field and its value at debug level before the create request, or
        /// notes that the payload has no fields.
        /// </summary>
        private void logDebugInfoOfDataForNewIssue(JiraIssueTransitionerService.IssueUpdateData data)
        {
            Log.Debug("Trying to create Jira Issue with following data: ");
            if (data.fields == null)
            {
                Log.Debug("there are no fields in Jira Issue data.");
                return;
            }

            foreach (KeyValuePair<string, JToken> pair in data.fields)
            {
                Log.Debug("\t" + pair.Key + ": " + PrintableFieldValue(pair.Value));
            }
        }

        /// <summary>
        /// Pushes the work item's mapped values onto its linked Jira issue. Either the profile uses
        /// TFS history or the work item carries the key field, and the key must be readable;
        /// otherwise it throws before any request. The worklog difference is posted before the
        /// field update, so a later failure leaves that worklog in place.
        /// </summary>
        public void UpdateIssue(IItem workItem, SynchronizationContext context)
        {
            if (!workItem.Fields.Contains(context.SyncProfile.TfsJiraCustomFieldName) && !context.SyncProfile.UseTfsHistory)
            {
                throw new Exception("Error updating Jira issue with data from TFS work item #" + workItem.Id + 
                    " - work item does not contain custom field " + context.SyncProfile.TfsJiraCustomFieldName);
            }

            Option<string> optionalIssueKey = tfsSynchronizedIssueCaster.GetJiraIssueKeyFromWorkItem(workItem, context.SyncProfile);
            // An absent key becomes the empty string, so a None and an empty key both fail the
            // check below with the same error.
            string issueKey = optionalIssueKey.Match(key => key, () => string.Empty);
            if (string.IsNullOrEmpty(issueKey))
            {
                throw new Exception($"Error updating Jira issue with data from TFS work item #{workItem.Id} - work item did not contain issue key");
            }

            JToken issue = GetIssue(issueKey, context.SyncProfile);
            if (issue == null)
                throw new Exception("Unable to retrieve Jira issue " + issueKey + " to update with data from TFS work item #" + workItem.Id);
            // Jira's timespent is in seconds; GetTimeSpentValue turns it into minutes to compare
            // with the TFS value.
            double previousTimeSpent = GetTimeSpentValue(issue["fields"]["timespent"]);
            Dictionary<string, JiraFieldMeta> fieldsMeta = GetCachedFieldsMetadata(context.SyncProfile);
            var mappedJiraFields = FieldMapper.GetJiraFieldsMapped(context.SyncProfile.FieldMappings, false);

            // Wraps the profile's mappings with a JiraMetaData view backed by this service.
            var fieldMappingWithMeta = GetFieldMappingWithMeta(context.SyncProfile);

            // Returns null when none of the mapped fields changed; tfsTimeSpent still carries the
            // TFS total in minutes.
            var data = PrepareJiraIssueModelForIssueUpdate(fieldMappingWithMeta, fieldsMeta, issue, workItem, context, out var tfsTimeSpent);

            // Only an increase gets logged. With 120 minutes in TFS and 90 in Jira, 30 minutes go
            // into a new worklog; when Jira already shows more, the difference is negative and
            // MaybeUpdateIssueLoggedTime skips it.
            var differenceOfTimeSpent = tfsTimeSpent - previousTimeSpent;

            MaybeUpdateIssueLoggedTime(differenceOfTimeSpent, issueKey, workItem.Id, true, context.SyncProfile);

            try
            {
                // Receives data even when it is null. When it returns true, the plain PUT below is
                // skipped, but the sprint is still applied.
                bool transitionedIssue = jiraIssueTransitionerService.TransitionAndUpdateIssueIfNeeded(
                                                                                                       fieldMappingWithMeta, fieldsMeta, mappedJiraFields, issue, workItem, data, context
                                                                                                      );

                // A null payload means nothing changed: no PUT, no sprint move and no "Updated"
                // log entry, while the sync log and analytics event below still fire.
                if (data != null)
                {
                    JiraSprintFieldValue sprintDetails = data.GetSprintField();
                    data.RemoveSprintField();
                    // Goes through the static UpdateIssue with the profile's Jira user and
                    // password, not the authentication factory.
                    if (!transitionedIssue) UpdateIssue(context.SyncProfile.JiraUrl, context.SyncProfile.JiraUser, context.SyncProfile.JiraPassword, issueKey, data);
                    TryAddIssueToSprint(sprintDetails, issueKey, context.SyncProfile);
                    Log.Info("Updated Jira issue " + issueKey + " with data from TFS work item #" + workItem.Id);
                }
            }
            catch (Exception e)
            {
                throw new Exception("Error updating Jira issue " + issueKey + " with data from TFS work item #" + workItem.Id, e);
            }
            // Recorded after every pass that reaches this point, including passes with no field
            // changes.
            initialSyncLogService.AddLog(context.SyncProfile, InitialSyncLogService.InitialSyncLogType.Synchronized, $"Work item #{workItem.Id} was synchronized with issue {issueKey}.");
            realtimeSynchronizationAnalyticsService.IssueUpdatedEvent();
        }

        /// <summary>
        /// Links an existing Jira issue to a work item by writing the work item id into the
        /// profile's TFS custom field, leaving all other fields untouched.
        /// </summary>
        public void UpdateIssueCustomField(string issueKey, string workItemId, SyncProfile syncProfile)
        {
            var data = new JiraIssueTransitionerService.IssueUpdateData();
            data.fields[syncProfile.JiraTfsCustomFieldId] = workItemId;

            UpdateIssue(syncProfile.JiraUrl, syncProfile.JiraUser, syncProfile.JiraPassword, issueKey, data);

            Log.Info("Linked Jira issue " + issueKey + " with TFS work item #" + workItemId + " (custom field value set)");
        }

        /// <summary>
        /// A new wrapper is built per call; it holds this service, so its metadata lookups go
        /// through the shared cache.
        /// </summary>
        private FieldMappingWithMeta GetFieldMappingWithMeta(SyncProfile syncProfile)
        {
            return new FieldMappingWithMeta(syncProfile, new JiraMetaData(this));
        }

        /// <summary>
        /// Clears the TFS custom field by writing an empty string. The issue is read first only so
        /// the log can name the work item it was linked to.
        /// </summary>
        public void UnlinkIssue(string issueKey, SyncProfile syncProfile)
        {
            var issue = GetIssue(issueKey, syncProfile);
            string tfsId = GetTfsWorkItemIdFromIssue(issue, syncProfile);

            var data = new JiraIssueTransitionerService.IssueUpdateData();
            data.fields[syncProfile.JiraTfsCustomFieldId] = "";

            UpdateIssue(syncProfile.JiraUrl, syncProfile.JiraUser, syncProfile.JiraPassword, issueKey, data);

            Log.Info("Unlinked Jira issue " + issueKey + " that was previously linked with TFS work item #" + tfsId);
        }

        /// <summary>
        /// A null sprint value means the payload had no sprint field, and nothing is done. Move
        /// failures are logged as warnings and never thrown.
        /// </summary>
        private void TryAddIssueToSprint(JiraSprintFieldValue sprintDetails, string issueKey, SyncProfile syncProfile)
        {
            if (sprintDetails != null)
            {
                try
                {
                    jiraSprintService.MoveIssueToSprint(syncProfile, issueKey, sprintDetails.Value<string>(), sprintDetails.ValueType);
                }
                catch (Exception exception)
                {
                    Log.WarnFormat("Issue {0} cannot be added to sprint: {1}", issueKey, exception.Message);
                }
            }
        }

        /// <summary>
        /// Rounds the minutes to a whole number and posts a worklog only when the result is
        /// positive. Math.Round rounds halves to even, so 0.4 and 0.5 both give 0 and nothing is
        /// posted, 89.6 gives 90, and 2.5 gives 2.
        /// </summary>
        private void MaybeUpdateIssueLoggedTime(double timeSpent, string issueKey, int workItemId, bool calculateNewEstimate, SyncProfile syncProfile)
        {
            int timeSpentMinutes = Convert.ToInt32(Math.Round(timeSpent));
            if (timeSpentMinutes > 0)
            {
                try
                {
                    UpdateIssueLoggedTime(syncProfile.JiraUrl, syncProfile.JiraUser, syncProfile.JiraPassword, issueKey, timeSpentMinutes, calculateNewEstimate);
                    Log.Info("Updated Jira issue " + issueKey + " logged time with data from TFS work item #" + workItemId);
                }
                catch (Exception e)
                {
                    throw new Exception("Error updating Jira issue " + issueKey + " logged time with data from TFS work item #" + workItemId, e);
                }
            }
        }

        /// <summary>
        /// Converts a seconds value from Jira into minutes using the invariant culture, so 5400
        /// becomes 90. A missing token, a JSON null or unparsable text falls into the catch and
        /// counts as 0.
        /// </summary>
        private double GetTimeSpentValue(object timeSpentObject)
        {
            try
            {
                return double.Parse(timeSpentObject.ToString(), CultureInfo.InvariantCulture) / 60;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Public entry point with logging; the private overload below builds the request from the
        /// profile's credentials.
        /// </summary>
        public void DeleteIssue(string issueKey, SyncProfile syncProfile)
        {
            Log.Debug("Deleting Jira issue " + issueKey);
            DeleteIssue(syncProfile.JiraUrl, syncProfile.JiraUser, syncProfile.JiraPassword, issueKey);
            Log.Info("Deleted Jira issue " + issueKey);
        }

        /// <summary>
        /// Checks credentials by listing projects through a selector; a failure surfaces as an
        /// exception from Select. The current UTC ticks are handed to the selector factory.
        /// </summary>
        public void TestConnection(string url, string u, string p, bool isCloud)
        {
            this.projectsSelectorFactory.CreateJiraProjectsSelector(url, u, p, isCloud, this.systemClock.UtcNow.Ticks).Select();
        }

        /// <summary>
        /// Reads Jira's create metadata for the profile's project through a selector;
        /// GetFieldsMetadata builds its field list from this.
        /// </summary>
        public JiraCreateMeta GetCreateMeta(SyncProfile syncProfile)
        {
            return selectorFactory.CreateJiraCreateMetaSelector(syncProfile).Select();
        }

        public JiraCreateMeta GetCreateMeta(string url, string project, string user, string password, bool onDemand)
        {
            return selectorFactory.CreateJiraCreateMetaSelector(url, user, password, project, onDemand).Select();
        }

        /// <summary>
        /// Stores the comment pairs as JSON in the issue property; 201 covers a newly created
        /// property and 200 a replaced one. An HttpRequestException is logged with a permission
        /// hint and rethrown, while other exceptions pass through untouched.
        /// </summary>
        private void SaveCommentMappingFor(string issueKey, IEnumerable<KeyValuePair<int, int>> mappings, SyncProfile syncProfile)
        {
            try
            {
                // A null or empty list is still sent; only this debug message differs.
                if (mappings == null || !mappings.Any())
                    Log.Debug("Saving comment pair to Jira issue property. Comment pair list for issue " + issueKey + " is empty");

                HttpStatusCode[] allowedCodes = new[] { HttpStatusCode.Created, HttpStatusCode.OK };
                var authentication = basicAuthenticationFactory.CreateAuthenticationForJira(syncProfile);
                JsonService.PutJson(syncProfile.JiraUrl + Api + "issue" + "/" + issueKey + "/properties/" + CommentsProperty + "?_" + "=" + DateTime.Now.Ticks,
                                    authentication,
                                    mappings,
                                    allowedCodes);
                
                Log.Debug("Comment mappings added for issue " + issueKey);
            }
            catch (HttpRequestException httpException)
            {
                Log.Warn("Failed to save comment pairs in Jira issue '" + issueKey +
                             "' properties. Please check if tfs4jira user has the 'Edit issues' permission");
                Log.Debug(httpException.Message, httpException);
                throw;
            }
        }

        /// <summary>
        /// Cached metadata is keyed by Jira URL and project, so it is shared with other running
        /// profiles on the same project. The cache is cleared only when fewer than two such
        /// profiles are running, so another running profile keeps its entries.
        /// </summary>
        public void ClearCacheIfUsedOnlyBy(SyncProfile syncProfile)
        {
            using (var dbContext = DbContextProvider.GetContext())
            {
                IQueryable<SyncProfile> sameProfilesRunning = dbContext.Profiles.Where(profile => profile.JiraUrl == syncProfile.JiraUrl
                    && profile.JiraProject == syncProfile.JiraProject && profile.StateInt == (int)SyncProfileState.Running);

                if (sameProfilesRunning.Length() < 2)
                {
                    Log.DebugFormat("Clearing cache for profile {0}", syncProfile.Guid);
                    ForceCacheClear(syncProfile);
                }
            }
        }

        /// <summary>
        /// Removes both the fields and users entries for the profile's URL and project
        /// unconditionally, which affects every profile sharing them.
        /// </summary>
        public void ForceCacheClear(SyncProfile syncProfile)
        {
            Log.DebugFormat("Clearing cache for profile {0}", syncProfile.Guid);
            var fieldsCacheKey = BuildFieldsCacheKey(syncProfile);
            var usersCacheKey = BuildUsersCacheKey(syncProfile);
            cache.Remove(fieldsCacheKey);
            cache.Remove(usersCacheKey);
        }

        /// <summary>
        /// Returns a fresh copy of the cached field metadata. On a miss it loads the metadata with
        /// an absolute expiry of now plus the TTL, and callers may change the copy without touching
        /// the cache. ensureFieldForMappingIncluded only matters when the entry is built; an entry
        /// already cached is returned as is, which is why GetFieldMetadata evicts and retries.
        /// </summary>
        public Dictionary<string, JiraFieldMeta> GetCachedFieldsMetadata(SyncProfile syncProfile, FieldMapping ensureFieldForMappingIncluded = null)
        {
            Log.Debug("Started getting FieldsMetadata");
            var cacheKey = BuildFieldsCacheKey(syncProfile);
            var cacheItemExpiration = DateTimeOffset.Now.AddSeconds(maxFieldsMetadataTtl);
            var cachedFieldMetadataToCopy = cache.GetOrAdd(cacheKey, () => GetFieldsMetadata(syncProfile, ensureFieldForMappingIncluded), cacheItemExpiration);
            Log.Debug("Finished getting FieldsMetadata");
            return DeepCopyOf(cachedFieldMetadataToCopy);
        }

        /// <summary>
        /// Key shared by all profiles with the same Jira URL and project; the users key differs
        /// only in its suffix.
        /// </summary>
        private string BuildFieldsCacheKey(SyncProfile syncProfile)
        {
            return $"{syncProfile.JiraUrl}-${syncProfile.JiraProject}-fields";
        }

        /// <summary>
        /// Copies the dictionary and clones each value with JiraFieldMeta.Clone; a null source
        /// gives null rather than an empty dictionary.
        /// </summary>
        public static Dictionary<string, JiraFieldMeta> DeepCopyOf(Dictionary<string, JiraFieldMeta> source)
        {
            if (source == null)
            {
                return null;
            }

            return source
                   .ToDictionary(jiraFieldMeta => jiraFieldMeta.Key,
                                 jiraFieldMeta => jiraFieldMeta.Value.Clone());
        }

        /// <summary>
        /// Builds metadata keyed by field id. Selector fields go in first, then resolution under a
        /// synthetic key and three time-tracking pseudo-fields, then each issue type's fields from
        /// create metadata. An id already present keeps its first definition. Finally every entry
        /// gets the raise-error and empty options and, where Jira reports them, JQL clause names.
        /// </summary>
        private Dictionary<string, JiraFieldMeta> GetFieldsMetadata(SyncProfile syncProfile, FieldMapping ensureFieldForMappingIncluded = null)
        {
            Log.Info("Fetching new FieldsMetadata");
            var stopwatch = Stopwatch.StartNew();
            Dictionary<string, JiraFieldMeta> result = new Dictionary<string, JiraFieldMeta>();

            JiraCreateMeta createMeta = GetCreateMeta(syncProfile);
            Log.Debug("Create meta fetched");
            ICollection<JiraIssueCreateMeta> issues = createMeta.JiraIssueCreateMetas;
            // When the project offers no issue types, the empty dictionary is returned at once,
            // without selector fields, options or clause names.
            if (issues.IsNullOrEmpty())
            {
                return result;
            }

            foreach (KeyValuePair<string, ISelector<JiraFieldMeta>> selector in selectorFactory.CreateFieldMetaSelectors(syncProfile))
            {
                result.Add(selector.Key, selector.Value.Select());
            }
            Log.Debug("Getting data from selectors finished");
            // The key is synthetic, not a Jira field id.
            result.Add("###TFS4JIRA###.JIRA.Resolution", GetResolutionFieldMetadata(syncProfile));
            Log.Debug("Getting resolution data finished");
            // Pseudo-fields for the three parts of Jira's timetracking value, each naming the
            // attribute inside that value it maps to.
            result.Add("timetrackingestimated", GetTimeTrackingEstimatedFieldMeta("Time Tracking Estimated"));
            result.Add("timetrackinglogged", GetTimeTrackingLoggedFieldMeta("Time Tracking Logged"));
            result.Add("timetrackingremaining", GetTimeTrackingRemainingFieldMeta("Time Tracking Remaining"));

            foreach (var issue in issues)
            {
                Log.Debug("Getting meta for issue: " + issue.Name);

                foreach (var field in issue.JiraIssueFieldCreateMetas)
                {
                    string fieldId = field.Id;

                    // if the field is not added yet
                    // and is not an unmapped sprint field
                    // then add field meta
                    if (!result.ContainsKey(fieldId) && !ShouldSkipField(field, syncProfile, ensureFieldForMappingIncluded))
                    {
                        JiraFieldMeta fieldMeta = GetFieldMetadata(syncProfile, field);
                        result.Add(fieldId, fieldMeta);
                    }
                }
                Log.Debug("Getting meta for issue: " + issue.Name + " finished");
            }

            // Order matters: raise error is inserted at the front first, then empty is appended. A
            // field whose default list started empty ends with -error- followed by -empty-.
            AddRaiseErrorOption(result);
            AddEmptyOption(result);
            AddJqlFilterFieldNames(syncProfile, result);
            stopwatch.Stop();
            Log.Info($"Fetched new FieldsMetadata in {stopwatch.Elapsed}");

            return result;
        }

        /// <summary>
        /// Blocks on the asynchronous clause lookup; only fields already in the dictionary get
        /// their JQL clause names, and other clauses are ignored.
        /// </summary>
        private void AddJqlFilterFieldNames(SyncProfile syncProfile, Dictionary<string, JiraFieldMeta> fieldsMetadata)
        {
            Log.Debug("AddJqlFilterFieldNames started");
            var auth = this.basicAuthenticationFactory.CreateAuthenticationForJira(syncProfile);
            IReadOnlyCollection<JqlFieldClause> jqlFieldClauses =
                this.jiraFieldClauseNameProvider.GetJqlFieldClauses(new Uri(syncProfile.JiraUrl), auth).SynchronouslyGetResult();
            foreach (var schemaField in jqlFieldClauses)
            {
                if (fieldsMetadata.TryGetValue(schemaField.Id, out var fieldMeta))
                {
                    fieldMeta.JqlFilterNames = schemaField.ClauseNames;
                }
            }
            Log.Debug("AddJqlFilterFieldNames finished");
        }

        /// <summary>
        /// Appends an "Empty value" default choice to every field except status and the two
        /// issue-type entries, creating the list when it is null.
        /// </summary>
        private static void AddEmptyOption(Dictionary<string, JiraFieldMeta> fieldsMetadata)
        {
            string[] fieldsWithoutEmptyOption = {"###TFS4JIRA###.JIRA.Status", "issuetype", "###TFS4JIRA###.JIRA.subtask.issuetype"};
            foreach (var fieldMetadata in fieldsMetadata.Where(fieldMetadata => !fieldsWithoutEmptyOption.Contains(fieldMetadata.Key)))
            {
                if (fieldMetadata.Value.AllowedDefaultValuesWithLabels == null)
                {
                    fieldMetadata.Value.AllowedDefaultValuesWithLabels = new List<ValueWithLabel>();
                }
                fieldMetadata.Value.AllowedDefaultValuesWithLabels.Add(new ValueWithLabel { Value = "-empty-", Label = "Empty value" });
            }
        }

        /// <summary>
        /// Inserts a "Raise error" choice at the front of each field's default choices, except the
        /// subtask issue type.
        /// </summary>
        private static void AddRaiseErrorOption(Dictionary<string, JiraFieldMeta> fieldsMetadata)
        {
            string[] fieldsWithoutRaiseErrorOption = { "###TFS4JIRA###.JIRA.subtask.issuetype" };
            foreach (var fieldMetadata in fieldsMetadata.Where(fieldMetadata => !fieldsWithoutRaiseErrorOption.Contains(fieldMetadata.Key)))
            {
                if (fieldMetadata.Value.AllowedDefaultValuesWithLabels == null)
                {
                    fieldMetadata.Value.AllowedDefaultValuesWithLabels = new List<ValueWithLabel>();
                }
                fieldMetadata.Value.AllowedDefaultValuesWithLabels.Insert(0, new ValueWithLabel { Value = "-error-", Label = "Raise error" });
            }
        }

        /// <summary>
        /// Looks up one mapped field's metadata. On a miss it evicts the cached entry and rebuilds
        /// it with this mapping included, which brings in a sprint field ShouldSkipField would
        /// otherwise leave out. If the field is still absent it returns null, as it does for a null
        /// mapping.
        /// </summary>
        public JiraFieldMeta GetFieldMetadata(SyncProfile syncProfile, FieldMapping mapping)
        {
            if (mapping == null)
            {
                return null;
            }
            var cachedFieldsMetadata = GetCachedFieldsMetadata(syncProfile, mapping);
            if (!cachedFieldsMetadata.ContainsKey(mapping.JiraField))
            {
                // if the meta cache is out of date,
                // ensure new meta are fetched
                cache.Remove(BuildFieldsCacheKey(syncProfile));
                cachedFieldsMetadata = GetCachedFieldsMetadata(syncProfile, mapping);
            }
            if (!cachedFieldsMetadata.ContainsKey(mapping.JiraField))
                return null;
            return cachedFieldsMetadata[mapping.JiraField];
        }

        private static readonly string SynchronizerUser = "synchronizer";
        private static readonly string SynchronizerAuthCode = "<synchronizer-auth-code>";

        /// <summary>
        /// Asks the cloud deployment whether the URL-encoded Jira URL is licensed. An error flag in
        /// the reply becomes an UnknownError licence carrying the server's message; otherwise
        /// granted, isEvaluation and the optional licenseSen build the licence.
        /// </summary>
        public License CheckLicenseForOnDemandJira(string jiraUrl)
        {
            string url = BuildInfo.OnDemandDeploymentUrl + "/rest/synchronizer/v2?myVersion=" + BuildInfo.Version + "&url=" + HttpUtility.UrlEncode(jiraUrl);
            // Authenticates with the fixed synchronizer credentials above, not a profile's Jira
            // user.
            var auth = basicAuthenticationFactory.Create(SynchronizerUser, SynchronizerAuthCode);
            var data = JsonService.GetJson(url, auth);

            if (data["error"] != null && data["error"].Value<bool>())
            {
                string message = "Unkonwn error during checking Jira License. TFS4JIRA Cloud server returned: " + (data["errorMessage"] != null ? data["errorMessage"].Value<string>() : "");
                return new License(LicenseError.UnknownError, message);
            }
            else
            {
                bool allowed = data["granted"].Value<bool>();
                bool isEvaluation = data["isEvaluation"].Value<bool>();
                string licenseId = data["licenseSen"]?.Value<string>();
                return new License(allowed, isEvaluation, licenseId);
            }
        }

        /// <summary>
        /// Queries the add-on's information endpoint on the Jira server and turns its reply into a
        /// License. Every path returns a License instead of throwing: error flag, not allowed,
        /// missing isEvaluation, unparsable maintenance date, 404 or any other exception.
        /// </summary>
        public License CheckLicenseForBtfJira(string jiraUrl, string jiraUser, string jiraPassword)
        {
            try
            {
                var authentication = basicAuthenticationFactory.Create(jiraUser, jiraPassword);
                JContainer data = JsonService.GetJson(
                                                      $"{jiraUrl}/rest/com.spartez.jira.plugins.bork/1.0/sync/v2/information?version={BuildInfo.Version}",
                                                      authentication
                                                     );

                if (data["error"] != null && data["error"].Value<bool>())
                {
                    var errorMessage = data["errorMessage"];
                    return new License(LicenseError.UnknownError, errorMessage.Value<string>());
                }
                else if (!data["allowed"].Value<bool>())
                {
                    return new License(LicenseError.Invalid, "");
                }
                else
                {
                    var isEvaluation = data["isEvaluation"];
                    // A reply without isEvaluation is treated as coming from an add-on older than
                    // the minimum supported version.
                    if (isEvaluation == null)
                    {
                        var pluginVersion = data["pluginVersion"];
                        pluginVersion = pluginVersion != null
                                            ? "(" + pluginVersion.Value<string>() + ")"
                                            : "";
                        string message = $"You have too old version of TFS4JIRA plug-in {pluginVersion}, please update plug-in to at least version 4.2";
                        return new License(LicenseError.AddOnTooOld, message);
                    }
                    else
                    {
                        var allowed = isEvaluation.Value<bool>();
                        var licenseId = data["licenseSen"];
                        var id = licenseId?.Value<string>();
                        string maintenanceExpirationString = data["maintenanceExpiration"] != null ? data["maintenanceExpiration"].Value<string>() : "";
                        try
                        {
                            // Expects the day without a leading zero, a two-digit month and a
                            // four-digit year, separated by hyphens. An absent value becomes an
                            // empty string, which fails parsing and gives the UnknownError result.
                            // The licence holds for this build only if maintenance expires on or
                            // after BuildInfo.BuildDate.
                            DateTime maintenanceExpiration = DateTime.ParseExact(maintenanceExpirationString, "d-MM-yyyy", null);
                            return new License(maintenanceExpiration >= BuildInfo.BuildDate, allowed, id);
                        }
                        catch (FormatException)
                        {
                            return new License(LicenseError.UnknownError, "We could not parse license dates.");
                        }
                    }
                }
            }
            catch (HttpNotFoundException e)
            {
                // A 404 on the add-on path means the add-on is not installed; this handler comes
                // before the general one because it is more specific.
                string message = "TFS4JIRA add-on was not found in your Jira. Please install TFS4JIRA add-on in your Jira instance.";
                Log.Error(message, e);
                return new License(LicenseError.AddOnNotFound, message);
            }
            catch (Exception e)
            {
                string message = "Unknown exception occured when checking TFS4JIRA plugin license. Exception message: " + e.Message;
                Log.Error(message, e);
                return new License(LicenseError.UnknownError, message);
            }
        }

        /// <summary>
        /// Builds a compound string field whose allowed values are the sorted names of all Jira
        /// resolutions, written as an object with a name attribute.
        /// </summary>
        private JiraFieldMeta GetResolutionFieldMetadata(SyncProfile syncProfile)
        {
            var auth = basicAuthenticationFactory.CreateAuthenticationForJira(syncProfile);
            JContainer resolutions = JsonService.GetJson(syncProfile.JiraUrl + Api + "resolution" + "?_" + "=" + DateTime.Now.Ticks, auth);
            JiraFieldMeta result = new JiraFieldMeta { Name = "Resolution", Type = "String", AllowedValues = new List<ValueWithLabel>(), HasCompoundValue = true, CompoundValueAttributeName = "name" };
            foreach (JToken resolution in (IEnumerable<JToken>)resolutions)
            { result.AllowedValues.Add(resolution["name"].Value<string>()); }
            result.AllowedValues = result.AllowedValues.OrderBy(v => v).ToList();

            return result;
        }

        /// <summary>
        /// Turns one create-metadata field into JiraFieldMeta; for arrays the item type decides.
        /// Groups and projects are written as objects keyed by name or key, and other types take
        /// allowed values from create metadata. Cascading selects drop those values in favour of a
        /// child attribute, and sprint fields list every sprint from the sprint service.
        /// </summary>
        private JiraFieldMeta GetFieldMetadata(SyncProfile syncProfile, JiraIssueFieldCreateMeta field)
        {
            JiraFieldMeta result = new JiraFieldMeta { Name = field.Name, Type = field.JiraIssueFieldSchemaCreateMeta.Type, ArrayItemsType = field.JiraIssueFieldSchemaCreateMeta.Items, CustomFieldName = field.JiraIssueFieldSchemaCreateMeta.Custom };

            if (result.Type == "user")
            {
                // Every user-typed field receives the same cached metadata, named assignee, rather
                // than one built from this field.
                return GetCachedUserFieldMetadata(syncProfile);
            }

            var fieldType = "array".Equals(result.Type) ? result.ArrayItemsType : result.Type;
            if ("group".Equals(fieldType))
            {
                result.HasCompoundValue = true;
                result.CompoundValueAttributeName = "name";
            }
            else if ("project".Equals(fieldType))
            {
                result.HasCompoundValue = true;
                result.CompoundValueAttributeName = "key";
            }
            else
            {
                // Compound settings are copied from the field only when it offers allowed values;
                // free-form fields keep the defaults.
                result.AllowedValues = GetFieldAllowedValues(field);
                if (result.AllowedValues != null)
                {
                    result.HasCompoundValue = field.HasCompoundValue;
                    result.CompoundValueAttributeName = field.CompoundValueAttributeName;
                }
            }

            if (result.CustomFieldName != null && result.CustomFieldName.Equals("com.atlassian.jira.plugin.system.customfieldtypes:cascadingselect"))
            {
                result.Type = "cascadingselect";
                result.ArrayItemsType = null;
                result.AllowedValues = null;
                result.HasChildValue = true;
                result.ChildValueAttributeName = "child";
            }

            // Sprint ids are written with the invariant culture so they come out as plain digits;
            // each value also carries the sprint's board name.
            if (result.IsSprintField)
            {
                var allowedValues = jiraSprintService.GetAllJiraSprints(syncProfile);
                result.AllowedValues = allowedValues.Select(sprint => new ValueWithLabel(sprint.Id.ToString(CultureInfo.InvariantCulture), sprint.Name, sprint.BoardName)).ToList();
            }

            return result;
        }

        /// <summary>
        /// Only fields of the sprint custom type can be skipped. They are skipped unless the
        /// requested mapping targets this field id or some profile mapping uses the sprint custom
        /// type. Skipping also avoids the sprint lookup in GetFieldMetadata.
        /// </summary>
        private bool ShouldSkipField(JiraIssueFieldCreateMeta field, SyncProfile syncProfile, FieldMapping ensureFieldForMappingIncluded = null)
        {
            if (!"com.pyxis.greenhopper.jira:gh-sprint".Equals(field.JiraIssueFieldSchemaCreateMeta.Custom))
                return false;

            if (ensureFieldForMappingIncluded?.JiraField == field.Id)
                return false;

            return syncProfile.FieldMappings.FirstOrDefault(
                mapping => mapping.JiraCustomFieldName == "com.pyxis.greenhopper.jira:gh-sprint") == null;
        }

        /// <summary>
        /// Returns null, not an empty list, when the field has no allowed values, so the caller
        /// keeps default compound settings; null names and names already added are left out.
        /// </summary>
        private static List<ValueWithLabel> GetFieldAllowedValues(JiraIssueFieldCreateMeta field)
        {
            ICollection<JiraIssueFieldValueCreateMeta> fieldValues = field.JiraIssueFieldValueCreateMetas;
            if (fieldValues.IsNullOrEmpty())
            {
                return null;
            }

            var result = new List<ValueWithLabel>();
            foreach (JiraIssueFieldValueCreateMeta value in fieldValues)
            {
                string v = value.Name;
                if (v != null && !result.Contains(v))
                { result.Add(v); }
            }

            return result;
        }

        /// <summary>
        /// Same caching pattern as fields metadata, under a separate users key. The returned object
        /// is new but shares the cached AllowedValues instance.
        /// </summary>
        private JiraFieldMeta GetCachedUserFieldMetadata(SyncProfile syncProfile)
        {
            var cacheKey = BuildUsersCacheKey(syncProfile);
            Log.Debug("Started getting user field meta");
            var cacheItemExpiration = DateTimeOffset.Now.AddSeconds(maxFieldsMetadataTtl);
            var userFieldMetadataToShallowClone = cache.GetOrAdd(cacheKey, () => GetUserFieldMetadata(syncProfile), cacheItemExpiration);
            Log.Debug("Finished getting user field meta");
            return ShallowClone(userFieldMetadataToShallowClone);
        }

        private string BuildUsersCacheKey(SyncProfile syncProfile)
        {
            return $"{syncProfile.JiraUrl}-${syncProfile.JiraProject}-users";
        }

        /// <summary>
        /// Copies only name, type, allowed values and compound settings. The allowed values object
        /// is shared rather than copied, and all other properties keep their defaults.
        /// </summary>
        private static JiraFieldMeta ShallowClone(JiraFieldMeta toClone)
        {
            JiraFieldMeta createdFieldMeta = new JiraFieldMeta
                {
                    Name = toClone.Name,
                    Type = toClone.Type,
                    AllowedValues = toClone.AllowedValues,
                    HasCompoundValue = toClone.HasCompoundValue,
                    CompoundValueAttributeName = toClone.CompoundValueAttributeName
                }; 

            return createdFieldMeta;
        }

        /// <summary>
        /// Allowed values come from JiraAssignableUsers built for the profile; users are identified
        /// by accountId on cloud Jira and by name otherwise.
        /// </summary>
        private JiraFieldMeta GetUserFieldMetadata(SyncProfile syncProfile)
        {
            var authentication = basicAuthenticationFactory.CreateAuthenticationForJira(syncProfile);
            return new JiraFieldMeta
                                    {
                                        Name = "assignee",
                                        Type = "user",
                                        AllowedValues = new JiraAssignableUsers(syncProfile, configService, authentication),
                                        HasCompoundValue = true,
                                        CompoundValueAttributeName = syncProfile.OnDemandJira ? "accountId" : "name"
                                    };
        }

        /// <summary>
        /// Number-typed pseudo-field written into the timetracking object under
        /// originalEstimateSeconds; the remaining and logged variants below differ only in name and
        /// attribute.
        /// </summary>
        private static JiraFieldMeta GetTimeTrackingEstimatedFieldMeta(string name)
        {
            return new JiraFieldMeta
                       {
                           Name = name,
                           Type = "number",
                           HasCompoundValue = true,
                           CompoundValueAttributeName = "originalEstimateSeconds",
                           IsTimeTracking = true
                       };
        }

        private static JiraFieldMeta GetTimeTrackingRemainingFieldMeta(string name)
        {
            return new JiraFieldMeta
                       {
                           Name = name,
                           Type = "number",
                           HasCompoundValue = true,
                           CompoundValueAttributeName = "remainingEstimateSeconds",
                           IsTimeTracking = true
                       };
        }

        private static JiraFieldMeta GetTimeTrackingLoggedFieldMeta(string name)
        {
            return new JiraFieldMeta
                       {
                           Name = name,
                           Type = "number",
                           HasCompoundValue = true,
                           CompoundValueAttributeName = "timeSpentSeconds",
                           IsTimeTracking = true
                       };
        }

        /// <summary>
        /// Posts the JQL for the time window along with the paging values. The JqlQuery becomes
        /// text through its explicit string conversion, and only 200 OK counts as success.
        /// </summary>
        private async Task<JContainer> QueryAsync(int from, int count, DateTime newerThan, DateTime olderThan, SynchronizationContext syncContext, CancellationToken cancellationToken)
        {
            string queryString = (string)new JqlQuery(syncContext, newerThan, olderThan, jqlBuilder);
            var data = new { jql = queryString, startAt = from, maxResults = count };
            string url = syncContext.SyncProfile.JiraUrl + Api + "search" + "?_" + "=" + DateTime.Now.Ticks;

            Log.Debug("Sending query: " + queryString);
            var synchronizationProfile = syncContext.SynchronizationProfile;
            var authentication = basicAuthenticationFactory.CreateAuthenticationForJira(synchronizationProfile);
            return await JsonService.PostJsonAsync(url, authentication, data, HttpStatusCode.OK, cancellationToken).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Builds the create payload: project key, issue type, a parent when the work item is a
        /// mapped subtask and subtask sync is on, all mapped fields, and finally the TFS id. The id
        /// is written last, so it replaces any value a mapping put under the same custom field id.
        /// </summary>
        private JiraIssueTransitionerService.IssueUpdateData PrepareJiraIssueModelForNewIssue(IItem wi, bool noSubtaskSync, out List<Tuple<string, int>> createdSubs, out double tfsTimeSpent, SynchronizationContext context, CancellationToken cancellationToken)
        {
            createdSubs = null;
            tfsTimeSpent = 0;
            var fieldsMeta = GetCachedFieldsMetadata(context.SyncProfile);
            var data = new JiraIssueTransitionerService.IssueUpdateData();
            data.fields["project"] = JObject.FromObject(new Dictionary<string, string> { { "key", context.SyncProfile.JiraProject } });
            // Blocks on the asynchronous parent lookup; a null result means the work item is not
            // mapped as a subtask.
            var parentWi = SubtasksSynchronizer.GetParentIfMappedAsSubtask(wi, context, cancellationToken).SynchronouslyGetResult();
            bool searchForParent = !noSubtaskSync && parentWi != null;

            TfsIssueTypeCaster issueTypeCaster = new TfsIssueTypeCaster(fieldsMeta, fieldMapperToJira);
            // The caster is told whether a parent is being looked for; the chosen type's name is
            // later passed to the field caster.
            JToken jiraIssueField = issueTypeCaster.FromTFS(wi, searchForParent, context);
            data.fields["issuetype"] = jiraIssueField;

            if (searchForParent)
            {
                EnsureParentExists(ref createdSubs, parentWi, data, context, cancellationToken);
            }

            var fieldMappingWithMeta = GetFieldMappingWithMeta(context.SyncProfile);
            JiraIssueTransitionerService.IssueUpdateData allFields = allInOneValueCaster.FromTFS(wi, fieldsMeta, fieldMappingWithMeta, jiraIssueField["name"].Value<string>(), out tfsTimeSpent, context);
            data.AddRange(allFields);

            TfsIdValueCaster idCaster = new TfsIdValueCaster();
            data.fields[context.SyncProfile.JiraTfsCustomFieldId] = idCaster.FromTFS(wi);

            return data;
        }

        /// <summary>
        /// Finds the parent issue key. A parent work item without a linked key is synchronized
        /// first, which creates its issue and may overwrite createdSubs with subtasks created on
        /// that pass. Otherwise the linked issue is fetched, and either way the payload then
        /// references the parent by key.
        /// </summary>
        private void EnsureParentExists(ref List<Tuple<string, int>> createdSubs,
                                        IItem parentWi,
                                        JiraIssueTransitionerService.IssueUpdateData data,
                                        SynchronizationContext context,
                                        CancellationToken cancellationToken)
        {
            Log.Debug("Creating or retrieving parent for new subtask issue.");
            var issueKeyFromWorkItem = tfsSynchronizedIssueCaster.GetJiraIssueKeyFromWorkItem(parentWi, context.SyncProfile);
            bool parentDoesNotExist = issueKeyFromWorkItem.IsNone;
            JToken parent = parentDoesNotExist
                                ? SynchronizationService.SynchronizeWorkItem(parentWi.Id.ToString(CultureInfo.InvariantCulture), context, out createdSubs, cancellationToken)
                                : GetIssue(issueKeyFromWorkItem.ValueUnsafe(), context.SyncProfile);
            data.fields["parent"] = JObject.FromObject(new Dictionary<string, string> {{"key", parent["key"].Value<string>()}});

            Log.Debug("Parent for new subtask issue " + (parentDoesNotExist ? "created" : "retrieved") + " with id: " + parent["key"].Value<string>());
        }

        /// <summary>
        /// Computes only changed fields. When there is at least one, they are logged and the TFS id
        /// is added so the link is rewritten; when there are none, null is returned and no id is
        /// added.
        /// </summary>
        private JiraIssueTransitionerService.IssueUpdateData PrepareJiraIssueModelForIssueUpdate(FieldMappingWithMeta fieldMappingWithMeta, Dictionary<string, JiraFieldMeta> fieldsMeta, JToken issue, IItem wi, SynchronizationContext context, out double tfsTimeSpent)
        {
            tfsTimeSpent = 0;
            JiraIssueTransitionerService.IssueUpdateData data = allInOneValueCaster.FromTFSforUpdate(wi, fieldsMeta, fieldMappingWithMeta, out tfsTimeSpent, issue, context);
            if (data.fields.Count > 0)
            {
                Log.Debug("Jira issue " + issue["key"].Value<string>() + " fields to update from TFS work item #" + wi.Id + ":");
                foreach (KeyValuePair<string, JToken> pair in data.fields)
                {
                    Log.Debug("\t" + pair.Key + ": " + PrintableFieldValue(pair.Value));
                }
                TfsIdValueCaster idCaster = new TfsIdValueCaster();
                data.fields[context.SyncProfile.JiraTfsCustomFieldId] = idCaster.FromTFS(wi);
                return data;
            }
            else
            {
                //retunr null to indicate that object is empty
                return null;
            }
        }

        /// <summary>
        /// Marks null values visibly in debug logs instead of printing an empty string.
        /// </summary>
        private static string PrintableFieldValue(object value)
        {
            return value == null ? "***null***" : value.ToString();
        }

        /// <summary>
        /// Static, so it can be called without an instance; authenticates with basic credentials
        /// directly and accepts only 204 No Content.
        /// </summary>
        public static void UpdateIssue(string url, string user, string password, string key, JiraIssueTransitionerService.IssueUpdateData data)
        {
            var authentication = BasicAuth.Create(user, password);
            JsonService.PutJson(url + Api + "issue" + "/" + key + "?_" + "=" + DateTime.Now.Ticks, authentication, data, HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Posts a worklog such as "90m". adjustEstimate=auto lets Jira reduce the remaining
        /// estimate by the logged time, while leave keeps the estimate unchanged.
        /// </summary>
        private void UpdateIssueLoggedTime(string url, string user, string password, string key, int timeSpentInMinutes, bool calculateNewEstimate)
        {
            string adjustEstimate = calculateNewEstimate ? "auto" : "leave";
            var data = new
                {
                    timeSpent = timeSpentInMinutes + "m",
                    comment = "Synchronized by TFS4JIRA"
                };
            HttpStatusCode[] allowedCodes = new[] { HttpStatusCode.Created, HttpStatusCode.OK };
            var authentication = basicAuthenticationFactory.Create(user, password);
            JsonService.PostJson(url + Api + "issue" + "/" + key + "/" + "worklog" + "?adjustEstimate=" + adjustEstimate + "&_" + "=" + DateTime.Now.Ticks, authentication, data, allowedCodes);
        }

        /// <summary>
        /// deleteSubtasks=true lets Jira delete an issue that has subtasks, removing them with it;
        /// only 204 No Content is accepted.
        /// </summary>
        private void DeleteIssue(string url, string user, string password, string key)
        {
            var authentication = basicAuthenticationFactory.Create(user, password);
            JsonService.DeleteJson(url + Api + "issue" + "/" + key + "?deleteSubtasks=true" + "&_" + "=" + DateTime.Now.Ticks, authentication, null, HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Converts a local cutoff time into the clock time of the Jira user's time zone, since
        /// Jira reads JQL dates in that zone. Both serverInfo and myself are requested on each
        /// call. Any failure, including a user profile without a time zone, is logged and the
        /// unadjusted time is returned.
        /// </summary>
        private DateTime AdjustTime(DateTime time, SynchronizationContext context)
        {
            DateTime result = time;
            try
            {
                var synchronizationProfile = context.SynchronizationProfile;
                var authentication = basicAuthenticationFactory.CreateAuthenticationForJira(synchronizationProfile);
                string serverInfo = JsonService.GetString(context.SyncProfile.JiraUrl + Api + "serverInfo", authentication);
                string myself = JsonService.GetString(context.SyncProfile.JiraUrl + Api + "myself", authentication);
                JiraServerInfo jiraServerInfo = JiraServerInfo.FromJson(serverInfo);
                JiraUserInfo userInfo = JiraUserInfoFactory.FromJsonString(myself);
                DateTimeZone systemTimeZone = DateTimeZoneProviders.Tzdb.GetSystemDefault();
                var systemTimeOffset = jiraServerInfo.ServerTime.Subtract(DateTimeOffset.Now);
                if (userInfo.TimeZone.IsNone)
                    throw new SynchronizationException($"Cannot get time zone from Jira user profile used in '{context.SyncProfile.Name}' synchronization profile");

                // Example: with the machine at UTC+1 and the user at UTC-5, a cutoff of 10:00
                // becomes 04:00.
                result = CalculateLocalTimeInTimezone(systemTimeZone, time, userInfo.TimeZone.ValueUnsafe());
            }
            catch (Exception e)
            {
                Log.Warn("Adjusting time '" + time.ToString() + "' failed for result '" + result.ToString() + "', error message: " + e.Message, e);
            }
            return result;
        }

        /// <summary>
        /// Treats systemTime's clock reading as a local time in systemTimeZone, ignoring its Kind,
        /// and returns the same instant as a clock reading in destinationTimeZone with Unspecified
        /// kind. AtStrictly throws for a local time skipped or repeated by a daylight-saving
        /// change; inside AdjustTime that falls back to the original time.
        /// </summary>
        public static DateTime CalculateLocalTimeInTimezone(DateTimeZone systemTimeZone,
                                                            DateTime systemTime,
                                                            DateTimeZone destinationTimeZone)
        {
            var originalLocalDateTime = LocalDateTime.FromDateTime(systemTime);
            var zonedTime = systemTimeZone.AtStrictly(originalLocalDateTime);
            LocalDateTime destinationTimeZoneTime = zonedTime.WithZone(destinationTimeZone).LocalDateTime;
            return destinationTimeZoneTime.ToDateTimeUnspecified();
        }

        /// <summary>
        /// Logs the cutoff before and after conversion so the time window of each query can be
        /// traced.
        /// </summary>
        private DateTime AdjustCutoffTime(DateTime time, SynchronizationContext context)
        {
            DateTime result = AdjustTime(time, context);
            Log.Debug($"Original query cutoff time: {time}");
            Log.Debug($"Query cutoff time after adding time difference: {result}");
            return result;
        }

        /// <summary>
        /// Fetches the project's JSON by key with the profile's authentication.
        /// </summary>
        private JContainer GetProjectJson(SyncProfile syncProfile)
        {
            var authentication = basicAuthenticationFactory.CreateAuthenticationForJira(syncProfile);
            return JsonService.GetJson(syncProfile.JiraUrl + Api + "project" + "/" + syncProfile.JiraProject, authentication);
        }
    }
}
