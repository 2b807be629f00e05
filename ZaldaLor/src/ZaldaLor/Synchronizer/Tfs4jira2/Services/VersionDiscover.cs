/*
 * Supplies the Jira, TFS and own product versions for a sync profile, reusing versions stored on
 * the profile while they are fresh and fetching them otherwise. Freshness is judged once, in the
 * constructor, from the profile's last check time. A fetched version is written back through the
 * saver only when the lookup succeeds. ClearVersionsIfUrlsChanged compares the URLs captured at
 * construction with an updated profile and blanks the stored version of each server whose URL
 * changed.
 */
using System;
using LanguageExt;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.DiscoverVersion;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services
{
    public class VersionDiscover
    {
        private const double CACHE_LIFE_TIME_IN_HOURS = 24;

        public VersionDiscover(SyncProfile profile, VersionSaver saver)
        {
            syncProfile = profile;
            tfsVersion = new TfsVersion(profile);
            jiraVersion = new JiraVersion(profile);
            jiraUrl = profile.JiraUrl;
            tfsUrl = profile.TfsUrl;
            versionSaver = saver;
            // Fixed for the instance's lifetime. Example: a last check 25 hours ago gives
            // TotalHours 25 > 24, so true; exactly 24 hours gives false and stored versions are
            // reused.
            needsRecache = (DateTime.UtcNow - profile.LastVersionsCheckTimeUtc).TotalHours > CACHE_LIFE_TIME_IN_HOURS;
        }

        public Either<Exception, SoftwareVersion> JiraVersion()
        {
            // A stored version short-circuits only when it is non-empty and the cache is not
            // stale; otherwise a live lookup runs.
            if (!string.IsNullOrEmpty(syncProfile.JiraVersion) && !needsRecache)
                return new SoftwareVersion(syncProfile.JiraVersion);

            var versionResult = jiraVersion.Version();
            // A Left result skips saving, so a failed lookup leaves the stored version unchanged
            // and hands the exception to the caller.
            versionResult.IfRight((SoftwareVersion extractedVersion) =>
            {
                versionSaver.SaveJiraVersion(extractedVersion.Version);
            });

            return versionResult;
        }

        public SoftwareVersion Tfs4JiraVersion()
        {
            // Built from build metadata alone, so it cannot fail and needs no caching.
            return new SoftwareVersion($"{BuildInfo.Version} {BuildInfo.BuildNumber}");
        }

        public Either<Exception, SoftwareVersion> TfsVersion()
        {
            if (!string.IsNullOrEmpty(syncProfile.TfsVersion) && !needsRecache)
                return new SoftwareVersion(syncProfile.TfsVersion);

            var versionResult = tfsVersion.Version();
            versionResult.IfRight((SoftwareVersion extractedVersion) =>
            {
                versionSaver.SaveTfsVersion(extractedVersion.Version);
            });

            return versionResult;
        }

        public void ClearVersionsIfUrlsChanged(SyncProfile updatedProfile)
        {
            // Ordinal comparison against the URL captured at construction. Once the profile holds
            // the empty version saved here, JiraVersion and TfsVersion treat that value as not
            // cached.
            if (!string.Equals(jiraUrl, updatedProfile.JiraUrl))
            {
                versionSaver.SaveJiraVersion("");
            }
            if (!string.Equals(tfsUrl, updatedProfile.TfsUrl))
            {
                versionSaver.SaveTfsVersion("");
            }
        }

        private readonly TfsVersion tfsVersion;
        private readonly JiraVersion jiraVersion;
        private readonly SyncProfile syncProfile;
        private readonly string jiraUrl;
        private readonly string tfsUrl;
        private readonly bool needsRecache;
        private readonly VersionSaver versionSaver;
    }

    public struct SoftwareVersion
    {
        public readonly string Version;
        public const string CloudVersion = "CLOUD";
        public const string UnknownVersion = "UNKNOWN";

        public SoftwareVersion(string version)
        {
            Version = version;
        }
    }
}
