/*
 * Reports realtime synchronization runs to an analytics client and counts the items changed in
 * each run. A start call sends an event tagged with version data and resets the counter. Each of
 * the four created or updated callbacks adds one to it. A stop call sends the total run time and,
 * when anything changed, the average time per item, then resets the counter again. The counter is
 * plain instance state, so it reflects only the callbacks made between a start and a stop on the
 * same instance.
 */
using System;
using System.Collections.Generic;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.DiscoverVersion;
using log4net;

namespace ZaldaLor.Synchronizer.Services.Analytics
{
    public class RealtimeSynchronizationAnalyticsService : IRealtimeSynchronizationAnalyticsService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(RealtimeSynchronizationAnalyticsService));
        
        private const string MessageRealtimeSynchronizationStopped =
            "realtime synchronization stopped";

        private const string MessageRealtimeSynchronizationStarted =
            "realtime synchronization started";

        private const string MessageProfileSynchronizationTime = "sync profile synchronization time";

        private const string MessageAverageSynchronizationTimePerPair =
            "average synchronization time per items pair";

        /// <summary>
        /// Items created or updated since the last start or stop. Both of those calls reset it to
        /// zero.
        /// </summary>
        private int itemsUpdatedCount;

        /// <summary>
        /// Keys under which the three versions are sent as additional event data.
        /// </summary>
        private const string TFS4JIRA_VERSION_DIMENSION = "cd1";
        private const string JIRA_VERSION_DIMENSION = "cd2";
        private const string TFS_VERSION_DIMENSION = "cd3";

        private readonly IGoogleAnalyticsClient analyticsClient;
        private readonly IVersionDiscover versionDiscover;
        
        public RealtimeSynchronizationAnalyticsService( IGoogleAnalyticsClient analyticsClient, IVersionDiscover versionDiscover )
        {
            this.analyticsClient = analyticsClient ?? throw new ArgumentNullException( nameof(analyticsClient) );
            this.versionDiscover = versionDiscover ?? throw new ArgumentNullException( nameof(versionDiscover) );
        }
        
        public void SendSynchronizationStartedEventWithVersionsData( SyncProfile syncProfile )
        {
            var additionalData = PrepareVersionsData( syncProfile );
            analyticsClient.SendEvent(
                "synchronization",
                MessageRealtimeSynchronizationStarted,
                additionalData
            );
            
            itemsUpdatedCount = 0;
        }

        private Dictionary<string, string> PrepareVersionsData( SyncProfile syncProfile )
        {
            var additionalData = new Dictionary<string, string>();
            
            // The local version lookup is outside any try, so a failure there propagates to the
            // start call. The two remote lookups below are each wrapped, so a failure in one only
            // leaves out its key.
            var tfsForJiraVersion = versionDiscover.Tfs4JiraVersion();
            additionalData.Add( TFS4JIRA_VERSION_DIMENSION, tfsForJiraVersion.Version );
            try
            {
                var tfsVersion = versionDiscover.FetchTfsVersion( syncProfile );
                additionalData.Add( TFS_VERSION_DIMENSION, tfsVersion.Version ); 
            }
            catch ( Exception e )
            {
                // The failure is logged at debug level only, and the event is still sent without
                // this entry.
                Log.Debug("Issue with fetching TFS version", e);
            }
            try
            {
                var jiraVersion = versionDiscover.FetchJiraVersion( syncProfile );
                additionalData.Add( JIRA_VERSION_DIMENSION, jiraVersion.Version ); 
            }
            catch ( Exception e )
            {
                Log.Debug("Issue with fetching Jira version", e);
            }

            return additionalData;
        }

        public void SendSynchronizationStoppedEvent(TimeSpan duration)
        {
            Log.DebugFormat("Synchronization of profile took: {0}s; Items updated count: {1}", duration.TotalSeconds, itemsUpdatedCount);
            analyticsClient.SendTimingEvent(
                "synchronization",
                $"{MessageRealtimeSynchronizationStopped} : {MessageProfileSynchronizationTime}",
                duration
            );
 
            // Guards the division. E.g. 12 seconds over 4 items reports 3 seconds per item, while
            // zero items sends only the total time.
            if (itemsUpdatedCount > 0)
            {
                analyticsClient.SendTimingEvent(
                    "synchronization",
                    $"{MessageRealtimeSynchronizationStopped} : {MessageAverageSynchronizationTimePerPair}",
                    TimeSpan.FromMilliseconds(duration.TotalMilliseconds / itemsUpdatedCount)
                );
            }
            
            itemsUpdatedCount = 0;
        }

        public void IssueCreatedEvent()
        {
            // Every callback adds one, so an issue created and a work item updated count as two
            // items.
            itemsUpdatedCount++;
        }

        public void IssueUpdatedEvent()
        {
            itemsUpdatedCount++;
        }

        public void WorkItemCreatedEvent()
        {
            itemsUpdatedCount++;
        }

        public void WorkItemUpdatedEvent()
        {
            itemsUpdatedCount++;
        }
    }
}
