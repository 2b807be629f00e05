/*
 * Records pair synchronization results in the stored sync profile. Successes become
 * Synchronization rows and failures become SynchronizationError entries; each is merged into an
 * existing entry for the same issue key and work item id, or added if none exists. Every write
 * opens its own DbContext, reloads the profile by Guid (throwing ArgumentException when it is
 * missing), applies the change and saves. SaveSyncError chooses a handler by exception type; a
 * success also removes any stored error for that pair through the profile service.
 */
using log4net;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Db;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization;
using System;
using System.Globalization;
using System.Linq;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization
{
    public class SynchronizationLog
    {
        public SynchronizationLog(SyncProfile syncProfile, ISyncProfileService profileService)
        {
            this.syncProfile = syncProfile;
            this.profileService = profileService;
        }
        
        /// <summary>
        /// Returns without recording anything when either side is null. The synchronization is
        /// saved before the old error is removed.
        /// </summary>
        public virtual void SaveSynchronizationSuccess(SyncProfile profile, JToken issue, IItem workItem)
        {
            if (issue == null || workItem == null)
            {
                return;
            }

            SaveSynchronization(profile, issue, workItem);
            var issueKey = issue["key"].Value<string>();
            // The id is formatted with the invariant culture, so a work item id of 1234 is stored
            // as "1234" whatever the thread culture.
            var workItemId = workItem.Id.ToString(CultureInfo.InvariantCulture);
            RemoveSynchronizationError(issueKey, workItemId);
        }

        /// <summary>
        /// Every exception is logged first. Only the three synchronization exception types are
        /// persisted; any other type is logged again as a warning and nothing is stored.
        /// </summary>
        public void SaveSyncError(Exception exception)
        {
            Log.Error(exception.Message, exception);
            
            switch (exception)
            {
                case WorkItemSynchronizationException workItemSynchronizationException:
                    SaveWiSyncError(workItemSynchronizationException);
                    return;
                
                case JiraIssueSynchronizationException jiraIssueSynchronizationException:
                    SaveIssueSyncError(jiraIssueSynchronizationException);
                    return;
                
                case SyncPairSynchronizationException syncPairSynchronizationException:
                    SavePairSyncError(syncPairSynchronizationException);
                    return;
                
                default:
                    Log.Error("Unhandled error occured, synchronization will continue, but some issues/workitems might not be synchronized!");
                    return;
            }
        }

        /// <summary>
        /// A pair failure records the error and then also a synchronization row for the pair. That
        /// second call does nothing if either the issue or the work item is null.
        /// </summary>
        private void SavePairSyncError(SyncPairSynchronizationException syncPairSynchronizationException)
        {
            SaveSynchronizationError(syncProfile, syncPairSynchronizationException.IssueWorkItemPair.Issue, syncPairSynchronizationException.IssueWorkItemPair.TfsWorkItem, syncPairSynchronizationException.SynchronizationException);
            SaveSynchronization(syncProfile, syncPairSynchronizationException.IssueWorkItemPair.Issue, syncPairSynchronizationException.IssueWorkItemPair.TfsWorkItem);
        }

        private void SaveIssueSyncError(JiraIssueSynchronizationException jiraIssueSynchronizationException)
        {
            // The work item side is null because only the Jira issue is known for this failure.
            SaveSynchronizationError(syncProfile, jiraIssueSynchronizationException.JiraIssue, null, jiraIssueSynchronizationException.SynchronizationException);
        }

        private void SaveWiSyncError(WorkItemSynchronizationException workItemSynchronizationException)
        {
            // The issue side is null because only the work item is known for this failure.
            SaveSynchronizationError(syncProfile, null, workItemSynchronizationException.WorkItem, workItemSynchronizationException.SynchronizationException);
        }

        private void SaveSynchronizationError(SyncProfile profile, JToken issue, IItem workItem, SynchronizationException exception)
        {
            var error = new SynchronizationError(issue, workItem, exception);
            // The lambda calls the overload that takes a SynchronizationError. It receives the
            // profile loaded in the new context, so the change is tracked and persisted by
            // ModifyProfile's SaveChanges.
            ModifyProfile(profile, prof => { SaveSynchronizationError(prof, error); });
        }

        /// <summary>
        /// Loads the profile into a fresh context, lets the delegate mutate it, then saves. The
        /// context is disposed at the end of the method.
        /// </summary>
        private void ModifyProfile(SyncProfile profile, ModifySyncProfileDelegate modifySyncProfileDelegate)
        {
            using var context = DbContextProvider.GetContext();
            var profileInContext = GetProfileOrThrowAe(context, profile);
            modifySyncProfileDelegate(profileInContext);
            context.SaveChanges();
        }
        
        private SyncProfile GetInternal(SynchronizerDbContext context, Guid guid)
        {
            // Returns null when no profile has the given Guid.
            return context.Profiles.Where(p => p.Guid == guid).FirstOrDefault();
        }
        
        private SyncProfile GetProfileOrThrowAe(SynchronizerDbContext context, SyncProfile profile)
        {
            var profileInContext = GetInternal(context, profile.Guid);
            if (profileInContext == null)
            {
                throw new ArgumentException("No such profile");
            }

            return profileInContext;
        }


        /// <summary>
        /// Works only on the profile passed in; persisting depends on that profile being tracked by
        /// a context that is saved afterwards. An existing error for the same issue key and work
        /// item id absorbs the new one through Merge; otherwise the error is appended.
        /// </summary>
        private void SaveSynchronizationError(SyncProfile profile, SynchronizationError synchronizationError)
        {
            var lastError = profile.GetLastSynchronizationErrorFor(synchronizationError.JiraIssueKey, synchronizationError.TfsWorkItemId);
            if (lastError != null)
            {
                lastError.Merge(synchronizationError);
            }
            else
            {
                profile.SynchronizationErrors.Add(synchronizationError);
            }
            
            Log.Debug("Saving synchronization error for Jira issue / TFS work item pair " + synchronizationError.JiraIssueKey + ", " + synchronizationError.TfsWorkItemId);
        }

        private void SaveSynchronization(SyncProfile profile, JToken issue, IItem workItem)
        {
            if (issue == null || workItem == null)
            {
                return;
            }

            // Stores the local time of this sync, the issue's fields.updated value converted to
            // DateTime, and the work item Revision.
            var synchronization = new Domain.Entity.Synchronization(issue["key"].Value<string>(), workItem.Id.ToString(CultureInfo.InvariantCulture), DateTime.Now, issue["fields"]["updated"].Value<DateTime>(), workItem.Revision);
            SaveSynchronization(profile, synchronization);
        }

        private void RemoveSynchronizationError(string issueKey, string workItemId)
        {
            profileService.RemoveSynchronizationError(syncProfile, issueKey, workItemId);
        }

        /// <summary>
        /// Looks up the latest synchronization for the key and id pair through the context. A match
        /// is merged in place; otherwise the new row is linked to the context-tracked profile and
        /// added.
        /// </summary>
        private void SaveSynchronization(SyncProfile profile, Domain.Entity.Synchronization synchronization)
        {
            using var context = DbContextProvider.GetContext();
            var profileInContext = GetProfileOrThrowAe(context, profile);
            Log.Debug("Get existing synchronization for Jira issue " + synchronization.IssueKey + " and TFS work item #" + synchronization.WorkItemId);
            var lastSynchronization = profileInContext.GetLastSynchronizationFor(context, synchronization.IssueKey, synchronization.WorkItemId);
            if (lastSynchronization != null)
            {
                lastSynchronization.Merge(synchronization);
            }
            else
            {
                synchronization.SyncProfile = profileInContext;
                context.Synchronizations.Add(synchronization);
            }
            
            Log.Info("Issue: " + synchronization.IssueKey + " synchronized with workitem:" + synchronization.WorkItemId + ".");
            context.SaveChanges();
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(SynchronizationLog));
        private readonly SyncProfile syncProfile;
        private readonly ISyncProfileService profileService;

        /// <summary>
        /// Signature of the in-context mutation that ModifyProfile applies before saving.
        /// </summary>
        private delegate void ModifySyncProfileDelegate(SyncProfile profile);
    }
}
