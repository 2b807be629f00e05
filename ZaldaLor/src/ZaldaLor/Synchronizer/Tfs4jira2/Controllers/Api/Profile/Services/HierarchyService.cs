/*
 * Writes hierarchy synchronization settings directly to the stored profile through a database
 * context. A null hierarchy turns syncing off, sets the link type to 0 and sets both flags to
 * false.
 */
using System.Linq;
using ZaldaLor.Synchronizer.Db;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using Synchronizer.WebApi.Contracts;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Services
{
    public class HierarchyService: IHierarchyService
    {
        public void SetUpInProfile(SyncProfile syncProfile, Hierarchy hierarchy)
        {
            using (var db = DbContextProvider.GetContext())
            {
                // First throws if no stored profile has this Guid, so the profile must already
                // exist.
                var profile = db.Profiles.First(p => p.Guid == syncProfile.Guid);
                profile.HierarchySyncIsOn = hierarchy?.Enabled ?? false;
                profile.HierarchyJiraLinkType = hierarchy?.JiraDefaultLinkType ?? 0;
                profile.HierarchyUseEpicLinks = hierarchy?.UseEpicLinks ?? false;
                profile.HierarchyJiraLinkIsInverted = hierarchy?.IsJiraDefaultLinkTypeInverted ?? false;

                db.SaveChanges();
            }
        }
    }
}
