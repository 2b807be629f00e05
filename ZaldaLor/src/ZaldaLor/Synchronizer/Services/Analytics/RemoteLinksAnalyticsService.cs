/*
 * Reports a profile's remote-link sync direction as one of four fixed analytics actions: both
 * ways, one direction or disabled.
 */
using System;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Domain;

namespace ZaldaLor.Synchronizer.Services.Analytics
{
    public class RemoteLinksAnalyticsService
    {
        private const string JIRA_TO_TFS = "mapping : remote links : jira to tfs";
        private const string TFS_TO_JIRA = "mapping : remote links : tfs to jira";
        private const string DISABLED = "mapping : remote links : disabled";
        private const string BOTH = "mapping : remote links : both ways";
        private readonly IGoogleAnalyticsClient analyticsClient;

        public RemoteLinksAnalyticsService(IGoogleAnalyticsClient analyticsClient)
        {
            this.analyticsClient = analyticsClient ?? throw new ArgumentNullException(nameof(analyticsClient));
        }

        /// <summary>
        /// Both directions are checked first so that the single-direction branches only run when
        /// exactly one holds. Syncing links to Jira is reported as "tfs to jira", and syncing to
        /// TFS as "jira to tfs".
        /// </summary>
        public void MappingModeChanged(SynchronizationProfile syncProfile)
        {
            if (syncProfile.ShouldSynchronizeRemoteLinksToJira() && syncProfile.ShouldSynchronizeRemoteLinksToTfs())
            {
                analyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, BOTH);
            }
            else if (syncProfile.ShouldSynchronizeRemoteLinksToJira())
            {
                analyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, TFS_TO_JIRA);
            }
            else if (syncProfile.ShouldSynchronizeRemoteLinksToTfs())
            {
                analyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, JIRA_TO_TFS);
            }
            else
            {
                analyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, DISABLED);
            }
        }
    }
}
