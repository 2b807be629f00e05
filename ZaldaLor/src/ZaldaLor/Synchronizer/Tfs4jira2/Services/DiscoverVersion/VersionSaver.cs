/*
 * Writes detected Jira or TFS versions onto the stored copy of a profile, opening a separate
 * database context for each call.
 */
using System;
using System.Linq;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Db;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.DiscoverVersion
{
    public class VersionSaver : IVersionSaver
    {
        public void SaveJiraVersion(SyncProfile syncProfile, string version)
        {
            using(var db = DbContextProvider.GetContext())
            {
                // Only the Guid of the passed profile is read; if no stored profile matches, the
                // call returns without saving anything.
                var profile = db.Profiles.FirstOrDefault(p => p.Guid == syncProfile.Guid);
                if (profile == null)
                {
                    return;
                }

                profile.JiraVersion = version;
                // This timestamp is shared by both versions and is what the six-hour freshness
                // check compares against.
                profile.LastVersionsCheckTimeUtc = DateTime.UtcNow;

                db.SaveChanges();
            }
        }

        public void SaveTfsVersion(SyncProfile syncProfile, string version)
        {
            using(var db = DbContextProvider.GetContext())
            {
                var profile = db.Profiles.FirstOrDefault(p => p.Guid == syncProfile.Guid);
                if (profile == null)
                {
                    return;
                }

                profile.TfsVersion = version;
                profile.LastVersionsCheckTimeUtc = DateTime.UtcNow;

                db.SaveChanges();
            }
        }
    }
}
