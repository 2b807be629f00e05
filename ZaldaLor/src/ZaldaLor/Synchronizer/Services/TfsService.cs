/*
 * Moves Jira issues into TFS work items and keeps each pair linked, and also reads changesets and
 * server details from TFS version control. A new issue goes through CreateTfsWorkItemFromIssue:
 * CreateWorkItem casts the issue's fields onto a fresh work item, stores the Jira key in it, saves
 * it and links subtasks. The work item ID is then written back to Jira, and UpdateWorkItemAsync
 * runs a full update pass. Updates cast changed fields and save through ValidateAndSaveWorkItem,
 * which turns a server-side conflict into a false result, then transition state and reconcile
 * parent links. The four settable service properties are not checked at construction, so they must
 * be assigned before these paths run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Configuration;
using Foundation = Microsoft.TeamFoundation.Client;
using LanguageExt.UnsafeValueAccess;
using log4net;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NodaTime;
using ZaldaLor.Synchronizer.Common;
using ZaldaLor.Synchronizer.Connectors.Generic;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Sources;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Sources;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Domain.scan;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Mapping;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages.Facades;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages.Handlers;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.FieldsFilter;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira;
using ZaldaLor.Synchronizer.Services.Analytics;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Services
{
    /// <summary>
    /// Instance state is limited to the injected collaborators, so a single instance can serve
    /// several synchronization contexts; everything per call arrives through the
    /// SynchronizationContext and SyncProfile arguments.
    /// </summary>
    public class TfsService : ITfsService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsService));

        readonly IRealtimeSynchronizationAnalyticsService realtimeSynchronizationAnalyticsService;
        readonly TfsSynchronizedIssueCaster tfsSynchronizedIssueCaster;
        readonly ITfsFieldsSourceFactory tfsFieldsSourceFactory;
        readonly AllInOneValueCaster allInOneValueCaster;
        readonly FieldMapperToTfs fieldMapperToTfs;
        readonly FieldMapperToJira fieldMapperToJira;
        readonly IInitialSyncLogService initialSyncLogService;
        readonly IJiraIssueFactory jiraIssueFactory;
        readonly IEmbeddedImageSyncFacadeProvider embeddedImageSyncFacadeProvider;
        readonly JiraFieldsFilter jiraFieldsFilter;
        readonly TfsBase64ImageHandler tfsBase64ImageHandler;
        readonly ITfsSoapConnectionFactory tfsSoapConnectionFactory;

        /// <summary>
        /// Set after construction rather than injected, and never null-checked here;
        /// UpdateWorkItemAsync calls it unconditionally, so a missing assignment surfaces as a
        /// NullReferenceException there.
        /// </summary>
        public ITfsWorkItemTransitionerService TfsWorkItemTransitionerService { get; set; }

        /// <summary>
        /// Used by almost every Jira-to-TFS path for field metadata, issue refreshes and writing
        /// the work item ID back into Jira, so it has to be assigned before any of them run.
        /// </summary>
        public IJiraService JiraService { get; set; }

        /// <summary>
        /// Needed by subtask linking, to synchronize a parent issue that has no work item yet, and
        /// by ValidateAndSaveWorkItem, to record save conflicts.
        /// </summary>
        public ISynchronizationService SynchronizationService { get; set; }

        /// <summary>
        /// Resolves, links and unlinks parent work items during subtask processing.
        /// </summary>
        public ISubtaskSynchronizationService SubtasksSynchronizer { get; set; }

        public TfsService(
            IRealtimeSynchronizationAnalyticsService realtimeSynchronizationAnalyticsService,
            TfsSynchronizedIssueCaster tfsSynchronizedIssueCaster,
            ITfsFieldsSourceFactory tfsFieldsSourceFactory,
            AllInOneValueCaster allInOneValueCaster,
            FieldMapperToTfs fieldMapperToTfs,
            FieldMapperToJira fieldMapperToJira,
            IInitialSyncLogService initialSyncLogService,
            IJiraIssueFactory jiraIssueFactory,
            IEmbeddedImageSyncFacadeProvider embeddedImageSyncFacadeProvider,
            JiraFieldsFilter jiraFieldsFilter,
            TfsBase64ImageHandler tfsBase64ImageHandler,
            ITfsSoapConnectionFactory tfsSoapConnectionFactory)
        {
            // Each dependency is checked eagerly, so a wiring mistake fails when the service is
            // built rather than halfway through a synchronization.
            this.realtimeSynchronizationAnalyticsService = realtimeSynchronizationAnalyticsService ?? throw new ArgumentNullException(nameof(realtimeSynchronizationAnalyticsService));
            this.tfsSynchronizedIssueCaster = tfsSynchronizedIssueCaster ?? throw new ArgumentNullException(nameof(tfsSynchronizedIssueCaster));
            this.tfsFieldsSourceFactory = tfsFieldsSourceFactory ?? throw new ArgumentNullException(nameof(tfsFieldsSourceFactory));
            this.allInOneValueCaster = allInOneValueCaster ?? throw new ArgumentNullException(nameof(allInOneValueCaster));
            this.fieldMapperToTfs = fieldMapperToTfs ?? throw new ArgumentNullException(nameof(fieldMapperToTfs));
            this.fieldMapperToJira = fieldMapperToJira ?? throw new ArgumentNullException(nameof(fieldMapperToJira));
            this.initialSyncLogService = initialSyncLogService ?? throw new ArgumentNullException(nameof(initialSyncLogService));
            this.jiraIssueFactory = jiraIssueFactory ?? throw new ArgumentNullException(nameof(jiraIssueFactory));
            this.embeddedImageSyncFacadeProvider = embeddedImageSyncFacadeProvider ?? throw new ArgumentNullException(nameof(embeddedImageSyncFacadeProvider));
            this.jiraFieldsFilter = jiraFieldsFilter ?? throw new ArgumentNullException(nameof(jiraFieldsFilter));
            this.tfsBase64ImageHandler = tfsBase64ImageHandler ?? throw new ArgumentNullException(nameof(tfsBase64ImageHandler));
            this.tfsSoapConnectionFactory = tfsSoapConnectionFactory ?? throw new ArgumentNullException(nameof(tfsSoapConnectionFactory));

            // Points the WorkItemTrackingCacheRoot app setting at App_Data/TFSClientCache under
            // the web application's root. This is a process-wide setting, and it is written again
            // every time an instance is constructed.
            WebConfigurationManager.AppSettings["WorkItemTrackingCacheRoot"] = Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data", "TFSClientCache");
        }

        /// <summary>
        /// Finds the TFS project field whose key exactly matches tfsJiraCustomFieldName. When the
        /// profile keeps the issue key in history, no field is needed and a pair of empty strings
        /// is returned instead of null, so callers can tell "not applicable" apart from "not
        /// found".
        /// </summary>
        public KeyValuePair<string, string>? GetCustomField(SynchronizationProfile synchronizationProfile, string tfsJiraCustomFieldName, CancellationToken cancellationToken)
        {
            if (synchronizationProfile.TfsUseHistoryToStoreIssueKey)
            {
                return new KeyValuePair<string, string>(string.Empty, string.Empty);
            }

            var projectCustomFieldsSource = tfsFieldsSourceFactory.CreateFieldsSource(synchronizationProfile.TfsCredentials);

            // A null field list from the source is treated the same as no match.
            IEnumerable<KeyValuePair<string, string>> customFields = projectCustomFieldsSource.GetCustomFields(synchronizationProfile.TfsProject, cancellationToken);

            if (customFields == null)
            {
                return null;
            }

            // If several fields share the key, the first one in source order is returned.
            foreach (var customField in customFields.Where(customField => customField.Key == tfsJiraCustomFieldName))
            {
                return customField;
            }

            return null;
        }

        /// <summary>
        /// Stores the Jira key on the work item in one of two ways. In history mode, the caster
        /// builds comment text containing the key and writes it to History; otherwise, the key goes
        /// into the configured custom field. Nothing is saved here; the caller's later save
        /// persists it.
        /// </summary>
        private void SetJiraIssueKeyInWorkItem(string issueKey, IItem workItem, SyncProfile syncProfile)
        {
            if (syncProfile.UseTfsHistory)
            {
                workItem.History = tfsSynchronizedIssueCaster.CreateCommentTextContainingIssueKey(issueKey, syncProfile);
                return;
            }

            workItem.Fields[syncProfile.TfsJiraCustomFieldName] = issueKey;
        }

        /// <summary>
        /// Writes the key only when the value read back from the work item differs from
        /// Some(issueKey). This keeps an unchanged key from adding another history comment or
        /// dirtying the item on every update.
        /// </summary>
        private void UpdataJiraIssueKeyInWorkItemIfNeeded(string issueKey, IItem workItem, SyncProfile syncProfile)
        {
            var shouldUpdate = !tfsSynchronizedIssueCaster.GetJiraIssueKeyFromWorkItem(workItem, syncProfile).Equals(LanguageExt.Option<string>.Some(issueKey));

            if (shouldUpdate)
            {
                SetJiraIssueKeyInWorkItem(issueKey, workItem, syncProfile);
            }
        }

        /// <summary>
        /// createdSubPairs is filled with (issue key, work item ID) pairs from any parent issues
        /// synchronized along the way, both here and inside UpdateWorkItemAsync. A null result from
        /// CreateWorkItem, whether because the project is missing or the type is mapped to -skip-,
        /// becomes an exception, so this method never returns null.
        /// </summary>
        public IItem CreateTfsWorkItemFromIssue(JToken issue, SynchronizationContext context, ref List<Tuple<string, int>> createdSubPairs, CancellationToken cancellationToken)
        {
            var workItem = CreateWorkItem(issue, ref createdSubPairs, context, cancellationToken);

            var issueKey = issue["key"].ToString();

            if (workItem != null)
            {

                // Writes the new work item's ID into the Jira issue. If that fails, the work item
                // would be left unlinked, so the catch block tries to delete it before rethrowing.
                try
                {
                    var tfsIdCaster = new TfsIdValueCaster();
                    var value = tfsIdCaster.FromTFS(workItem);
                    JiraService.UpdateIssueCustomField(issueKey, value, context.SyncProfile);
                }
                catch (Exception exception)
                {
                    try
                    {
                        // The delete call needs the type's reference name, but the work item only
                        // carries its display name, so the reference name is looked up by matching
                        // Name. If nothing matches, an empty string is passed.
                        var workItemTypes = context.TfsConnector.GetWorkItemTypesSource().GetWorkItemTypes(cancellationToken).SynchronouslyGetResult();
                        var workitemType = workItemTypes.FirstOrDefault(itemType => itemType.Name.Equals(workItem.TypeName))?.ReferenceName ?? string.Empty;
                        context.TfsConnector.GetItemsSink().DeleteAsync(workItem.Id, workitemType, cancellationToken).SynchronouslyGetResult();
                    }
                    catch (Exception e)
                    {
                        // A failed delete is only logged, so that the exception thrown next still
                        // reports the original linking error as its inner exception.
                        Log.Error($"Failed to delete work item #{workItem.Id} - ", e);
                    }
                    throw new Exception($"Error linking Jira issue {issueKey} with work TFS work item #{workItem.Id} (error setting custom field value)", exception);
                }

                // refreshing issue
                issue = JiraService.GetIssue(issueKey, context.SyncProfile);

                // Runs only after the refresh above, because UpdateWorkItemAsync reads the work
                // item ID from the issue, and the copy passed in still lacks the value just
                // written.
                UpdateWorkItemAsync(issue, context, createdSubPairs, cancellationToken).SynchronouslyGetResult();
            }
            else
            {
                Log.Warn($"Not updated Jira issue {issueKey} - TFS work item not created. Failed to synchronize new issue {issueKey} - TFS work item not created");
                throw new Exception($"Failed to synchronize new issue {issueKey} - TFS work item not created");
            }

            return workItem;
        }


        /// <summary>
        /// Returns null, without creating anything, when the profile's project cannot be found or
        /// the issue type maps to -skip-. Otherwise it saves the new work item, reloads it by ID,
        /// links subtasks and raises the created event.
        /// </summary>
        private IItem CreateWorkItem(JToken issue, ref List<Tuple<string, int>> createdSubPairs, SynchronizationContext context, CancellationToken cancellationToken)
        {
            IItemsSource itemsSource = context.TfsConnector.GetItemsSource();
            IProject project = context.TfsConnector.GetProjectsSource().GetProjectById(context.SyncProfile.TfsProject);

            if (project == null)
            {
                return null;
            }

            var jiraFieldsMeta = JiraService.GetCachedFieldsMetadata(context.SyncProfile);

            var issueKey = issue["key"].ToString();

            var jiraIssueTypeValueCaster = new JiraIssueTypeValueCaster(jiraFieldsMeta, fieldMapperToTfs);

            // The mapped TFS work item type name, or the marker -skip- when the mapping excludes
            // this issue type.
            var type = jiraIssueTypeValueCaster.FromJira(issue, context, cancellationToken);

            if (type.Equals("-skip-"))
            {
                Log.Debug($"Cannot create TFS work item from Jira issue {issueKey} because this issue is mapped as -skip-");

                return null;
            }

            // preparing work item
            IItem workItem = itemsSource.CreateItem(type, project, cancellationToken).SynchronouslyGetResult();

            FieldMappingWithMeta fieldMappingWithMeta = GetFieldMappingWithMeta(context.SyncProfile);

            // A caster built for this call from the same dependencies as the injected one. Its
            // FromJira fills every mapped field on the blank work item.
            var allInOneCaster = new AllInOneValueCaster(fieldMapperToTfs, fieldMapperToJira, jiraIssueFactory, embeddedImageSyncFacadeProvider, jiraFieldsFilter, tfsBase64ImageHandler);

            // setting fields data on work item
            workItem = allInOneCaster.FromJira(issue, workItem, jiraFieldsMeta, fieldMappingWithMeta, context, cancellationToken);

            // Runs after the field casting, so that any mapped field that touched the type cannot
            // leave the work item with a type other than the one resolved above.
            jiraIssueTypeValueCaster.EnsureWorkitemTypeIsSetProperly(workItem, type, context.SyncProfile);

            SetJiraIssueKeyInWorkItem(issueKey, workItem, context.SyncProfile);

            var tfsReporterValueCaster = new ReporterValueCaster(context.SyncProfile);
            // The reporter is applied last before the save, so it takes precedence over any value
            // the general field casting wrote.
            workItem = tfsReporterValueCaster.FromJira(issue, workItem);

            // saving work item
            context.TfsConnector.GetItemsSink().SaveAsync(workItem, cancellationToken).SynchronouslyGetResult();
            Log.Info($"Created TFS work item #{workItem.Id} from Jira issue {issueKey}");

            // refreshing work item
            IItem result = context.TfsConnector.GetItemsSource().GetItem(workItem.Id, cancellationToken).SynchronouslyGetResult();

            // Subtask failures are logged inside ProcessSubtaskLinkingAsync and do not undo the
            // creation; any parent pairs it produces are appended to createdSubPairs.
            ProcessSubTasksAsync(issue, createdSubPairs, result, context, cancellationToken).SynchronouslyGetResult();
            realtimeSynchronizationAnalyticsService.WorkItemCreatedEvent();

            return result;
        }



        /// <summary>
        /// Pairs the profile's field mapping with Jira metadata that is read through JiraService;
        /// it is rebuilt on every call.
        /// </summary>
        private FieldMappingWithMeta GetFieldMappingWithMeta(SyncProfile syncProfile)
        {
            return new FieldMappingWithMeta(syncProfile, new JiraMetaData(JiraService));
        }

        /// <summary>
        /// Folds the pairs returned by subtask linking into the caller's list; a null result,
        /// meaning nothing was synchronized, leaves the list unchanged.
        /// </summary>
        private async Task ProcessSubTasksAsync(JToken issue, List<Tuple<string, int>> createdSubPairs, IItem workItem, SynchronizationContext context, CancellationToken cancellationToken)
        {
            var subPairs = await ProcessSubtaskLinkingAsync(workItem, issue, context, cancellationToken).ConfigureAwait(false);

            if (subPairs != null)
            {
                createdSubPairs.AddRange(subPairs);
            }
        }

        /// <summary>
        /// Resolves the TFS type for the issue without creating anything, using the same cached
        /// Jira field metadata as creation.
        /// </summary>
        public string GetIssueMappedType(SynchronizationContext context, JToken issue, CancellationToken cancellationToken)
        {
            var jiraFieldsMeta = JiraService.GetCachedFieldsMetadata(context.SyncProfile);

            return fieldMapperToTfs.GetTfsIssueType(context, jiraFieldsMeta, issue, cancellationToken);
        }

        /// <summary>
        /// Full update pass: it applies changed fields, saves them if anything is dirty,
        /// transitions the state, reconciles the parent link, then writes an initial-sync log entry
        /// and raises the updated event. The work item ID comes from the issue itself, so the issue
        /// must already carry the ID written at creation.
        /// </summary>
        public async Task UpdateWorkItemAsync(JToken issue, SynchronizationContext context, List<Tuple<string, int>> createdSubPairs, CancellationToken cancellationToken)
        {
            string issueKey = issue["key"].ToString();

            var jiraSynchronizedWorkItemCaster = new JiraSynchronizedWorkItemCaster(context.SyncProfile);

            int workItemId = jiraSynchronizedWorkItemCaster.GetWorkItemIdFromJiraIssue(issue).ValueUnsafe();
            var workItem = await context.TfsConnector.GetItemsSource().GetItem(workItemId, cancellationToken).ConfigureAwait(false);

            // A missing work item is an error rather than a skip, because the issue claims to be
            // linked to it.
            if (workItem == null)
            {
                throw new Exception("Unable to retrieve TFS work item #" + workItemId + " to update from Jira issue " + issueKey);
            }

            var jiraFieldsMeta = JiraService.GetCachedFieldsMetadata(context.SyncProfile);

            FieldMappingWithMeta fieldMappingWithMeta = GetFieldMappingWithMeta(context.SyncProfile);

            workItem = GetWorkItemUpdateData(fieldMappingWithMeta, jiraFieldsMeta, workItem, issue, context, cancellationToken);
            // When no field changed, no save happens, but the transition and subtask steps below
            // still run.
            if (workItem.IsDirty)
            {
                try
                {
                    // A false result means the item was changed on the server. The method returns
                    // at once, skipping the transition, subtask linking, log entry and analytics
                    // for this pass.
                    if (!ValidateAndSaveWorkItem(workItem, context, cancellationToken))
                    {
                        return;
                    }
                }
                catch (Exception exception)
                {
                    // Any other save failure is wrapped with the work item and issue key for
                    // context.
                    throw new Exception($"Could not update TFS work {workItem.Id} with data from Jira issue {issue["key"]}", exception);
                }
                Log.Info($"Updated TFS work item #{workItem.Id} with data from Jira issue {issueKey}");
            }

            TfsWorkItemTransitionerService.TransitionWorkItemIfNeeded(fieldMappingWithMeta, context, jiraFieldsMeta, workItem, issue, cancellationToken);

            var subPairs = await ProcessSubtaskLinkingAsync(workItem, issue, context, cancellationToken).ConfigureAwait(false);

            if (subPairs != null)
            {
                createdSubPairs.AddRange(subPairs);
            }

            initialSyncLogService.AddLog(context.SyncProfile, InitialSyncLogService.InitialSyncLogType.Synchronized, $"Issue {issueKey} was synchronized with work item #{workItem.Id}.");

            realtimeSynchronizationAnalyticsService.WorkItemUpdatedEvent();
        }

        /// <summary>
        /// Clears the stored Jira key and saves the work item, so it no longer counts as linked. An
        /// access-denied or missing item is reported as ItemNotFoundException, and a save conflict
        /// becomes a plain exception instead of a false result.
        /// </summary>
        public void UnlinkWorkItem(int workItemId, SynchronizationContext context, CancellationToken cancellationToken)
        {
            IItem workItem;
            try
            {
                workItem = context.TfsConnector.GetItemsSource().GetItem(workItemId, cancellationToken).SynchronouslyGetResult();
            }
            catch (DeniedOrNotExistException)
            {
                throw new ItemNotFoundException(workItemId);
            }

            // Read before clearing, so the log line below can still name the previously linked
            // issue.
            var jiraIssueKey = tfsSynchronizedIssueCaster.GetJiraIssueKeyFromWorkItem(workItem, context.SyncProfile);

            ClearJiraIssueNumberInWorkItem(workItem, context.SyncProfile);

            if (!ValidateAndSaveWorkItem(workItem, context, cancellationToken))
            {
                throw new Exception($"Could not unlink TFS work item #{workItemId} because it was modified on the TFS server");
            }

            Log.Info($"Unlinked TFS work item #{workItemId} that was previously linked with Jira issue {jiraIssueKey.ValueUnsafe()}");
        }

        /// <summary>
        /// Uses the same write path as linking, with an empty key. In history mode this means a
        /// comment is built from "" rather than a field being emptied.
        /// </summary>
        private void ClearJiraIssueNumberInWorkItem(IItem workItem, SyncProfile syncProfile)
        {
            SetJiraIssueKeyInWorkItem("", workItem, syncProfile);
        }

        /// <summary>
        /// Reconciles the work item's TFS parent with the Jira issue's subtask status. It returns
        /// the pairs created when a parent issue had to be synchronized first, and null in every
        /// other case. Any exception is logged as a warning and swallowed, so subtask problems
        /// never fail the enclosing create or update.
        /// </summary>
        private async Task<IEnumerable<Tuple<string, int>>> ProcessSubtaskLinkingAsync(IItem workItem, JToken issue, SynchronizationContext context, CancellationToken cancellationToken)
        {
            try
            {
                Log.Debug($"-- ProcessSubtaskLinking: direction = {context.SyncProfile.SubtaskSyncDirection.ToString()}");
                // SubtaskSyncDirection is a flag set; unless the TFStoJira bit is present, parent
                // links are left untouched.
                if ((context.SyncProfile.SubtaskSyncDirection & SubtaskSynchronizationDirection.TFStoJira) == 0)
                {
                    return null;
                }

                bool isSubtask = issue["fields"]["issuetype"]["subtask"].Value<bool>();

                // The TFS parent lookup is started as a task before the Jira parent lookup runs
                // synchronously, and awaited afterwards, so the two lookups overlap.
                Task<IItem> parentWorkItemJob = SubtasksSynchronizer.GetParentIfMappedAsSubtask(workItem, context, cancellationToken);
                JToken parentIssue = SubtasksSynchronizer.GetParentIfMappedAsSubtask(issue, context.SyncProfile);

                IItem parentWorkItem = await parentWorkItemJob.ConfigureAwait(false);

                var tfsItemsSource = context.TfsConnector.GetItemsSource();

                Log.Debug($"-- subtask = {isSubtask}");
                // Case 1: Jira says the item is a subtask, but the work item has no TFS parent
                // yet. The parent work item is found or created, then linked.
                if (isSubtask && parentWorkItem is null)
                {
                    if (parentIssue is null)
                    {
                        Log.Debug("-- parentIssue == null");

                        return null;
                    }

                    string parentKey = parentIssue["key"].Value<string>();

                    JToken parentIssueTfsField = parentIssue["fields"][context.SyncProfile.JiraTfsCustomFieldId];
                    string parentWorkItemIdStr = parentIssueTfsField is null ? null : parentIssueTfsField.Value<string>();

                    Log.Debug($"-- parentKey={parentKey}, parentIssueTfsField={parentIssueTfsField}, parentWorkItemId={parentWorkItemIdStr}");

                    // A blank or whitespace ID is treated as absent. For example, a parent whose
                    // TFS field holds "  " gets synchronized instead of looked up. A non-numeric
                    // value fails in int.Parse and ends in the catch block below.
                    if (string.IsNullOrWhiteSpace(parentWorkItemIdStr))
                    {
                        parentWorkItemIdStr = null;
                    }

                    List<Tuple<string, int>> createdSubPairs = null;
                    if (parentWorkItemIdStr == null)
                    {
                        // The parent issue has no linked work item yet, so it is synchronized
                        // first; this is the only branch that fills createdSubPairs.
                        parentWorkItem = SynchronizationService.SynchronizeIssue(parentKey, context, out createdSubPairs, cancellationToken);
                    }
                    else
                    {
                        parentWorkItem = await tfsItemsSource.GetItem(int.Parse(parentWorkItemIdStr), cancellationToken).ConfigureAwait(false);
                    }

                    if (parentWorkItem is null)
                    {
                        Log.Debug("-- parentWorkItem == null");

                        return null;
                    }
                    Log.Debug($"Linking workItem #{workItem.Id} to parent work item #{parentWorkItem.Id}");

                    await SubtasksSynchronizer.LinkToParentAsync(workItem, parentWorkItem, context, cancellationToken).ConfigureAwait(false);

                    return createdSubPairs;
                }
                else if (!isSubtask && !(parentWorkItem is null))
                {
                    Log.Debug($"Unlinking workItem #{workItem.Id} from parent work item #{parentWorkItem.Id}");
                    SubtasksSynchronizer.UnlinkFromParent(workItem, context, cancellationToken);
                }

                // Case 3: both parents exist. The TFS parent may point somewhere other than where
                // the Jira parent is linked, so that is checked separately.
                if (isSubtask && !(parentIssue is null) && !(parentWorkItem is null))
                {
                    await ChangeWorkItemParentIfNeededAsync(context, parentWorkItem, workItem, parentIssue, SubtasksSynchronizer, tfsItemsSource, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                Log.Warn("Failed to process subtask linking", e);
            }
            return null;
        }

        /// <summary>
        /// Relinks the work item when the Jira parent's recorded work item ID differs from the
        /// current TFS parent. For example, if the Jira parent stores 42 and the TFS parent is #17,
        /// #42 is fetched and becomes the parent. Nothing happens when no ID is recorded, the IDs
        /// match, or #42 cannot be loaded.
        /// </summary>
        private async Task ChangeWorkItemParentIfNeededAsync(
            SynchronizationContext context,
            IItem parentWorkItem,
            IItem workItem,
            JToken parentIssue,
            ISubtaskSynchronizationService subtasksSynchronizer,
            IItemsSource itemsSource,
            CancellationToken cancellationToken)
        {
            var jiraSynchronizedWorkItemCaster = new JiraSynchronizedWorkItemCaster(context.SyncProfile);

            var parentWorkItemIdInSync = jiraSynchronizedWorkItemCaster.GetWorkItemIdFromJiraIssue(parentIssue);

            if (parentWorkItemIdInSync.IsSome && parentWorkItemIdInSync.Value() != parentWorkItem.Id)
            {
                IItem workItemInSync = await itemsSource.GetItem(parentWorkItemIdInSync.Value(), cancellationToken).ConfigureAwait(false);

                if (workItemInSync != null)
                {
                    await subtasksSynchronizer.LinkToParentAsync(workItem, workItemInSync, context, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Applies only fields that differ from the work item and returns the same item. If the
        /// field pass leaves it clean, it returns at once, so the reporter and stored key are
        /// touched only when some mapped field actually changed.
        /// </summary>
        public IItem GetWorkItemUpdateData(FieldMappingWithMeta fieldMappingWithMeta, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IItem workItem, JToken issue, SynchronizationContext context, CancellationToken cancellationToken)
        {
            Log.Debug($"Getting work item update data for Jira issue / TFS work item pair: {issue["key"]} / #{workItem.Id}.");

            workItem = allInOneValueCaster.FromJiraForUpdate(issue, workItem, jiraFieldsMeta, fieldMappingWithMeta, context, cancellationToken);

            if (!workItem.IsDirty)
            {
                return workItem;
            }

            var tfsReporterValueCaster = new ReporterValueCaster(context.SyncProfile);
            workItem = tfsReporterValueCaster.FromJiraForUpdate(issue, workItem);

            var issueKey = issue["key"].ToString();

            UpdataJiraIssueKeyInWorkItemIfNeeded(issueKey, workItem, context.SyncProfile);

            return workItem;
        }

        /// <summary>
        /// Saves with the MergeAll flag and returns false, instead of throwing, when the server
        /// reports the item was already updated; that conflict is also recorded through
        /// SynchronizationService so that the item is marked as changed. Any other save error
        /// propagates.
        /// </summary>
        public bool ValidateAndSaveWorkItem(IItem workItem, SynchronizationContext context, CancellationToken cancellationToken)
        {
            var saveFlags = SaveFlags.MergeAll;

            // State is cleared and written back so the assignment is made again before saving.
            // Reason is captured first and restored last, so whatever the State writes do to it,
            // it ends with its earlier value.
            var state = workItem.Fields["System.State"];
            var reason = workItem.Fields["System.Reason"];
            workItem.Fields["System.State"] = null;
            workItem.Fields["System.State"] = state;
            workItem.Fields["System.Reason"] = reason;

            try
            {
                context.TfsConnector.GetItemsSink().SaveAsync(workItem, cancellationToken, saveFlags.ToString()).SynchronouslyGetResult();
            }
            catch (ItemAlreadyUpdatedOnServerException e)
            {
                Log.Debug($"Work Item #{workItem.Id} is already modified on TFS server: {e.Message}");
                SynchronizationService.MarkWorkItemAsAlreadyChanged(context.SyncProfile.Guid, workItem.Id.ToString());

                return false;
            }

            return true;
        }

        /// <summary>
        /// Each call opens a new project collection from the repository's credentials and the
        /// collection key, then returns the newest changeset ID known to version control.
        /// </summary>
        public virtual int GetLatestChangesetId(TfsRepository repo, string collectionKey)
        {
            Microsoft.TeamFoundation.VersionControl.Client.VersionControlServer versionControlServer = GetProjectCollectionObject(repo.TfsCredentials, collectionKey)
                .GetService(typeof(Microsoft.TeamFoundation.VersionControl.Client.VersionControlServer))
                as Microsoft.TeamFoundation.VersionControl.Client.VersionControlServer;

            return versionControlServer.GetLatestChangesetId();
        }

        public string GetTfsBuildServerVersion(TfsRepository repo, string collectionKey)
        {
            Microsoft.TeamFoundation.Build.Client.IBuildServer buildServer = GetProjectCollectionObject(repo.TfsCredentials, collectionKey)
                .GetService(typeof(Microsoft.TeamFoundation.Build.Client.IBuildServer))
                as Microsoft.TeamFoundation.Build.Client.IBuildServer;

            // The raw build server version is converted by TfsRepository.FromTfsBuildServerVersion
            // rather than returned as is.
            return TfsRepository.FromTfsBuildServerVersion(buildServer.BuildServerVersion);
        }

        /// <summary>
        /// Queries history recursively under the repository folder between the two changeset
        /// versions, capped at repo.ScanSize results and including each changeset's changes. Select
        /// is lazy, so the wrapping happens as the caller enumerates.
        /// </summary>
        public IEnumerable<ChangesetWrapper> GetChangesetsWithinVersionsRange(TfsRepository repo, string collectionKey, int versionFrom, int versionTo)
        {
            Microsoft.TeamFoundation.VersionControl.Client.VersionControlServer versionControlServer = GetVersionControlServer(repo, collectionKey);

            var queryParams = new Microsoft.TeamFoundation.VersionControl.Client.QueryHistoryParameters(repo.Folder, Microsoft.TeamFoundation.VersionControl.Client.RecursionType.Full)
            {
                VersionStart = new Microsoft.TeamFoundation.VersionControl.Client.ChangesetVersionSpec(versionFrom),
                VersionEnd = new Microsoft.TeamFoundation.VersionControl.Client.ChangesetVersionSpec(versionTo),
                MaxResults = repo.ScanSize,
                IncludeChanges = true,
                SlotMode = false
            };

            return versionControlServer.QueryHistory(queryParams).Select(changeset => new ChangesetWrapper(changeset)).AsEnumerable();
        }

        /// <summary>
        /// Success is signalled only by the absence of an exception; the identity returned is
        /// discarded. A null domain or password is replaced with an empty string before the
        /// credentials are built.
        /// </summary>
        public void TestTfsConnection(bool hostedTfs, string url, string user, string domain, string password)
        {
            TfsCredentials credentials = new TfsCredentials(hostedTfs, url, user, domain ?? String.Empty, password ?? string.Empty, String.Empty);
            ITfsAuthorizedIdentitySource itfsAuthorizedIdentitySource = TfsAuthorizedIdentitySourceFactory.CreateTfsAuthorizedIdentitySource(credentials, tfsSoapConnectionFactory);
            itfsAuthorizedIdentitySource.GetAuthorizedTfsIdentity();
        }

        private Microsoft.TeamFoundation.VersionControl.Client.VersionControlServer GetVersionControlServer(TfsRepository repo, string collectionKey)
        {
            return GetProjectCollectionObject(repo.TfsCredentials, collectionKey).GetService(typeof(Microsoft.TeamFoundation.VersionControl.Client.VersionControlServer)) as Microsoft.TeamFoundation.VersionControl.Client.VersionControlServer;
        }

        /// <summary>
        /// Builds a fresh collection source from the credentials on every call; nothing is cached
        /// between calls.
        /// </summary>
        private Foundation.TfsTeamProjectCollection GetProjectCollectionObject(TfsCredentials tfsCredentials, string collectionKey)
        {
            var projectCollectionSource = new TfsSoapProjectCollectionSource(tfsCredentials);
            return projectCollectionSource.GetProjectCollectionObject(collectionKey);
        }
    }
}
