/*
 * Synchronizes remote (URL) links between a paired Jira issue and TFS work item in one direction
 * per call. It loads the issue's remote links from Jira and, from the pairing service, the URLs
 * already synced for that issue key. It then copies each source-side link whose URL is not yet
 * recorded to the other side. Newly copied URLs are added to the stored set and saved. The work
 * item is then saved through the items sink, and the pair is returned to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Services.Common;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Sinks;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services.ElementPairing;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using ZaldaLor.Synchronizer.Tfs4jira2.Utils;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.RemoteLinks
{
    public class RemoteLinksSynchronization : ISynchronization
    {
        private static readonly log4net.ILog Log =
            log4net.LogManager.GetLogger(typeof(RemoteLinksSynchronization));

        private readonly IJiraSource jiraSource;
        private readonly SynchronizationProfile synchronizationProfile;
        private readonly IItemsSink itemsSink;
        /// <summary>
        /// Stores, per Jira issue key and profile, the URLs already synchronized, so each URL is
        /// copied at most once in either direction.
        /// </summary>
        private readonly IPairingService<RemoteLinkPair, string, string> remoteLinkPairingService;

        public RemoteLinksSynchronization(SynchronizationProfile synchronizationProfile, IJiraSource jiraSource,
            IItemsSink itemsSink, IPairingService<RemoteLinkPair, string, string> remoteLinkPairingService)
        {
            this.jiraSource = jiraSource;
            this.itemsSink = itemsSink;
            this.remoteLinkPairingService = remoteLinkPairingService;
            this.synchronizationProfile = synchronizationProfile;
        }

        public async Task<Tuple<IJiraIssue, IItem>> Synchronize(Tuple<IJiraIssue, IItem> pairToSynchronize,
            SynchronizationDirection synchronizationDirection, SynchronizationContext context,
            CancellationToken cancellationToken)
        {
            var (jiraIssue, tfsWorkItem) = pairToSynchronize;
            Log.Debug($"Remote Links synchronization between Jira issue {jiraIssue.Key} and TFS work item #{tfsWorkItem.Id}");

            // Overwrites whatever remote links the issue object held with those fetched now, so
            // the Jira-to-TFS branch compares against the current Jira state.
            jiraIssue.RemoteLinks = jiraSource.GetRemoteLinks(jiraIssue.Key, synchronizationProfile.YesIKnowItsWrongButPleaseGiveMeSyncProfileThisOneTime());
            var savedLinksInPersistentStorage =  (await remoteLinkPairingService.GetPairing(jiraIssue.Key, synchronizationProfile, cancellationToken))
                .ToHashSet();
            // Only URLs are used for matching; other link properties play no part.
            var savedLinksUrls = savedLinksInPersistentStorage
                .Select(x => x.Url)
                .ToHashSet();

            IEnumerable<RemoteLink> syncedLinks;
            // Each branch needs both the profile setting and a matching direction; any other
            // combination returns the pair unchanged.
            if (synchronizationProfile.ShouldSynchronizeRemoteLinksToJira() && synchronizationDirection == SynchronizationDirection.TfsToJira)
            {
                syncedLinks = SynchronizeRemoteLinksToJira(tfsWorkItem, savedLinksUrls, jiraIssue);
            }
            else if (synchronizationProfile.ShouldSynchronizeRemoteLinksToTfs() && synchronizationDirection == SynchronizationDirection.JiraToTfs)
            {
                syncedLinks = SynchronizeRemoteLinksToTfs(jiraIssue, savedLinksUrls, tfsWorkItem);
            }
            else
            {
                // Returns before any persistence, so the work item is not saved on this path.
                return new Tuple<IJiraIssue, IItem>(jiraIssue, tfsWorkItem);
            }

            // The stored pairing is rewritten only when at least one link was copied.
            if (syncedLinks.Any())
            {
                await SaveSyncedLinksInPersistentStorage(cancellationToken, savedLinksInPersistentStorage, syncedLinks, jiraIssue);
            }

            // The work item is saved in both directions. In the Jira direction its links have not
            // changed, and the Jira-side additions stay only on the returned issue object, since
            // nothing here writes them to Jira.
            await itemsSink.SaveAsync(tfsWorkItem, cancellationToken).ConfigureAwait(false);

            return new Tuple<IJiraIssue, IItem>(jiraIssue, tfsWorkItem);
        }

        private async Task SaveSyncedLinksInPersistentStorage(CancellationToken cancellationToken,
            HashSet<RemoteLinkPair> savedLinksInPersistentStorage, IEnumerable<RemoteLink> syncedLinks,
            IJiraIssue jiraIssue)
        {
            // Merges the new URLs into the set loaded earlier and saves the whole set under the
            // issue key. Example: stored {u1} plus copied {u2} saves {u1,u2}.
            savedLinksInPersistentStorage.AddRange(syncedLinks.Select(x => new RemoteLinkPair(x.Url)));
            await remoteLinkPairingService.SavePairing(jiraIssue.Key, savedLinksInPersistentStorage,
                synchronizationProfile, cancellationToken);
        }

        private IEnumerable<RemoteLink> SynchronizeRemoteLinksToJira(IItem tfsWorkItem, HashSet<string> alreadySavedUrls, IJiraIssue jiraIssue)
        {
            var linksToAdd = GetLinksFromWorkItemThatHaveNotBeenSynced(tfsWorkItem, alreadySavedUrls);
            // Example: recorded {u1}, work item links {u1,u2}: only u2 is added to the Jira issue
            // and returned.
            jiraIssue.RemoteLinks.AddRange(linksToAdd);
            return linksToAdd;
        }

        private HashSet<RemoteLink> GetLinksFromWorkItemThatHaveNotBeenSynced(IItem tfsWorkItem, HashSet<string> alreadySavedUrls)
        {
            return tfsWorkItem
                .RemoteLinkCollection
                .Where(x => alreadySavedUrls.None(url => url == x.Url))
                .ToHashSet();
        }

        private IEnumerable<RemoteLink> SynchronizeRemoteLinksToTfs(IJiraIssue jiraIssue, HashSet<string> alreadySavedUrls, IItem tfsWorkItem)
        {
            var linksToAdd = GetLinksFromIssueThatHaveNotBeenSynced(jiraIssue, alreadySavedUrls);
            // Mirror of the Jira direction: issue links with unrecorded URLs are appended to the
            // work item's collection.
            tfsWorkItem.RemoteLinkCollection.AddRange(linksToAdd);
            return linksToAdd;
        }

        private HashSet<RemoteLink> GetLinksFromIssueThatHaveNotBeenSynced(IJiraIssue jiraIssue, HashSet<string> alreadySavedUrls)
        {
            return jiraIssue
                .RemoteLinks
                .Where(x => alreadySavedUrls.None(url => url == x.Url))
                .ToHashSet();
        }
    }
}
