/*
 * Supplies Jira, TFS and own-build versions for a sync profile and caches the detected values on
 * the profile. The Fetch methods return the stored value while it looks valid and the last check
 * is less than six hours old. Otherwise the UpdateAndFetch methods query the server and persist
 * the result through the saver. The unknown marker is persisted too; it fails validation, so the
 * next fetch tries again.
 */
using System;
using log4net;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.DiscoverVersion
{
    public class VersionDiscover : IVersionDiscover
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(VersionDiscover));
        
        // we want to check version each 6 hours as it would not change so often
        private const double CACHE_LIFE_TIME_IN_HOURS = 6;
        
        private readonly ITfsVersion tfsVersion;
        private readonly IJiraVersion jiraVersion;
        private readonly IVersionSaver versionSaver;
        

        public VersionDiscover(IVersionSaver saver, IJiraVersion jiraVersion, ITfsVersion tfsVersion)
        {
            this.jiraVersion = jiraVersion ?? throw new ArgumentNullException(nameof(jiraVersion));
            this.tfsVersion = tfsVersion ?? throw new ArgumentNullException(nameof(tfsVersion));
            this.versionSaver = saver ?? throw new ArgumentNullException(nameof(saver));
        }

        public SoftwareVersion FetchJiraVersion(SyncProfile profile)
        {
            var storedVersion = new SoftwareVersion(profile.JiraVersion);
            // Both stored versions share one timestamp, so saving either version also extends the
            // cache window of the other.
            if (!IsStoredValueValid(profile, storedVersion))
            {
                return UpdateAndFetchJiraVersion(profile);
            }

            return storedVersion;
        }

        public SoftwareVersion UpdateAndFetchJiraVersion(SyncProfile profile)
        {
            // Credentials are built only for self-hosted Jira; on-demand sites get the cloud
            // marker without a request anyway.
            var authentication = !profile.OnDemandJira
                ? BasicAuth.Create(profile.JiraUser, profile.JiraPassword)
                : NullAuth.None;
            
            var version = jiraVersion.Version(
                profile.JiraUrl, 
                profile.OnDemandJira, 
                authentication
            );
            
            versionSaver.SaveJiraVersion(profile, version.Version);
            return version;
        }
        
        public SoftwareVersion Tfs4JiraVersion()
        {
            // Version and build number are joined by a space; this value is neither stored nor
            // cached.
            return new SoftwareVersion($"{BuildInfo.Version} {BuildInfo.BuildNumber}");
        }

        public SoftwareVersion FetchTfsVersion(SyncProfile profile)
        {
            var storedVersion = new SoftwareVersion(profile.TfsVersion);
            if (!IsStoredValueValid(profile, storedVersion))
            {
                return UpdateAndFetchTfsVersion(profile);
            }

            return storedVersion;
        }

        public SoftwareVersion UpdateAndFetchTfsVersion(SyncProfile profile)
        {
            var version = tfsVersion.Version(profile);
            versionSaver.SaveTfsVersion(profile, version.Version);
            return version;
        }

        public void TryUpdateVersions(SyncProfile updatedProfile)
        {
            // Each detection has its own try, so a Jira failure still lets the TFS version be
            // refreshed.
            try
            {
                UpdateAndFetchJiraVersion(updatedProfile);
            }
            catch (Exception e)
            {
                Log.Warn("We had troubles detecting and storing Jira version", e);
            }

            try
            {
                UpdateAndFetchTfsVersion(updatedProfile);
            }
            catch (Exception e)
            {
                Log.Warn("We had troubles detecting and storing TFS version", e);
            }
        }

        private bool IsStoredValueValid(SyncProfile profile, SoftwareVersion version)
        {
            if (!version.IsValid())
            {
                return false;
            }

            // Fresh means strictly under six hours: a check made 5.9 hours ago stays cached, while
            // one made exactly 6 hours ago is fetched again.
            return (DateTime.UtcNow - profile.LastVersionsCheckTimeUtc).TotalHours < CACHE_LIFE_TIME_IN_HOURS;
        }
    }
}
