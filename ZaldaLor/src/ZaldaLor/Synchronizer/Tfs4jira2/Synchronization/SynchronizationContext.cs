using System.Collections.Generic;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Connectors;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Services;
using System;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization
{
    /// <summary>
    /// Synchronization process context. Each profile run creates one context object which is listed
    /// through whole process to maintain the access for all required resources. <br />
    /// Context is per-process. It allows to create multiple profiles which are executed concurrently.
    /// </summary>
    public class SynchronizationContext : IDisposable
    {
        /// <summary>
        /// Holds per-run state shared by every step of one profile run; it owns the TFS connector
        /// and disposes it.
        /// </summary>
        public virtual SynchronizationProfile SynchronizationProfile { get; }

        public virtual SyncProfile SyncProfile { get; }

        public virtual IReadOnlyDictionary<string, JiraFieldMeta> FieldsMetadata { get; }
        public virtual ITfsConnector TfsConnector { get; }

        public virtual int SyncSessionId { get; }

        /// <summary>
        /// Currently synchronized TFS work item id.
        /// </summary>
        public int TfsWorkItemId { get; set; }

        public virtual License License { get; set; }

        /// <summary>
        /// Test purpose
        /// </summary>
        [Obsolete("Test purpose")]
        public SynchronizationContext()
        {

        }

        /// <summary>
        /// Test purpose
        /// </summary>
        [Obsolete("Test purpose")]
        public SynchronizationContext(SynchronizationProfile synchronizationProfile, IReadOnlyDictionary<string, JiraFieldMeta> fieldsMetadata)
        {
            SynchronizationProfile = synchronizationProfile;
            // The named accessor on SynchronizationProfile is the only way shown to get the
            // SyncProfile, so it is read once here and kept.
            SyncProfile = synchronizationProfile.YesIKnowItsWrongButPleaseGiveMeSyncProfileThisOneTime();
            FieldsMetadata = fieldsMetadata;
        }

        /// <summary>
        /// Each context creates its own TFS connector from the profile, so concurrent profile runs
        /// do not share one.
        /// </summary>
        public SynchronizationContext(SynchronizationProfile synchronizationProfile, IReadOnlyDictionary<string, JiraFieldMeta> fieldsMetadata, int syncSessionId, ITfsConnectorFactory tfsConnectorFactory, IConfigService configService)
        {
            SynchronizationProfile = synchronizationProfile;
            SyncProfile = synchronizationProfile.YesIKnowItsWrongButPleaseGiveMeSyncProfileThisOneTime();
            TfsConnector = tfsConnectorFactory.CreateTfsConnector(synchronizationProfile, configService);
            FieldsMetadata = fieldsMetadata;
            SyncSessionId = syncSessionId;
        }

        /// <summary>
        /// The test constructors leave TfsConnector null, so disposing a context built by them
        /// throws a NullReferenceException.
        /// </summary>
        public void Dispose()
        {
            TfsConnector.Dispose();
        }
    }
}
