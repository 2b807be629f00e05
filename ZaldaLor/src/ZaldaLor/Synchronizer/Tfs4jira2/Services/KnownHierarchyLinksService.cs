/*
 * Reads, adds and deletes KnownHierarchyLink rows, opening a new database context for each call
 * and disposing it when the call returns. Lookups match a child item on either the Jira side or
 * the TFS side, together with the synchronization profile's Guid. The FirstOrDefault result comes
 * back as an Option.
 */
using System.Data.Entity;
using System.Linq;
using LanguageExt;
using ZaldaLor.Synchronizer.Db;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services
{
    public class KnownHierarchyLinksService : IKnownHierarchyLinksService
    {
        /// <summary>
        /// When several rows match the key and profile, the first one the query returns is used.
        /// </summary>
        public Option<KnownHierarchyLink> GetLinkByJiraChild(string childJiraIssueKey, SynchronizationProfile profile)
        {
            using var context = DbContextProvider.GetContext();
            return context.KnownHierarchyLink.FirstOrDefault(dbLink => dbLink.ChildJiraIssueKey.Equals(childJiraIssueKey) && dbLink.SyncProfileGuid.Equals(profile.Guid));
        }

        public Option<KnownHierarchyLink> GetLinkByTfsChild(int childTfsId, SynchronizationProfile profile)
        {
            using var context = DbContextProvider.GetContext();
            return context.KnownHierarchyLink.FirstOrDefault(dbLink => dbLink.ChildTfsWorkItemId.Equals(childTfsId) && dbLink.SyncProfileGuid.Equals(profile.Guid));
        }

        public void Save(KnownHierarchyLink knownHierarchyLink)
        {
            using var context = DbContextProvider.GetContext();

            context.KnownHierarchyLink.Add(knownHierarchyLink);
            context.SaveChanges();
        }

        public void Remove(KnownHierarchyLink knownHierarchyLink)
        {
            using var dbContext = DbContextProvider.GetContext();

            // The passed instance is matched only by Id, so it can come from a different context.
            // When no row has that Id, nothing is removed and SaveChanges runs with no changes.
            var dbLinkToBeRemoved = dbContext.KnownHierarchyLink.FirstOrDefault(link => link.Id == knownHierarchyLink.Id);

            if (dbLinkToBeRemoved != null)
            {
                dbContext.KnownHierarchyLink.Remove(dbLinkToBeRemoved);
            }

            dbContext.SaveChanges();
        }
    }
}
