/*
 * Looks up, adds and removes KnownItemsLink rows in a SynchronizerDbContext. The two Find methods
 * match a stored link by its Jira side or by its TFS side, ignore the direction of the link, and
 * accept only rows of the given synchronization profile. Add and Remove only change the context's
 * set. None of these methods saves the context, so the caller decides when changes are persisted.
 */
using System;
using System.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using static LanguageExt.Prelude;


namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization
{
    public class KnownItemsLinksFacade
    {
        /// <summary>
        /// Both issue keys must be present; otherwise a SynchronizationException is thrown before
        /// any query runs. A stored row matches when its Jira link type is equal and its two keys
        /// equal the model's keys in either order. For example, a model with keys X-1 and X-2 also
        /// finds a row stored as X-2, X-1. When no row matches, the null from FirstOrDefault
        /// becomes None through LanguageExt's implicit conversion.
        /// </summary>
        public virtual Option<KnownItemsLink> FindLinkInDbByJiraPart(SynchronizationProfile synchronizationProfile, ItemsLink itemsLink, SynchronizerDbContext dbContext)
        {
            if (itemsLink.JiraIssue1Key.IsNone || itemsLink.JiraIssue2Key.IsNone)
            {
                throw new SynchronizationException($"Cannot find link ({itemsLink}) in database because at least one issue key in links model is missing");
            }

            // The keys are read into locals so the predicate compares plain strings rather than
            // Option values.
            string issue1Key = itemsLink.JiraIssue1Key.ValueUnsafe();
            string issue2Key = itemsLink.JiraIssue2Key.ValueUnsafe();
            Guid synchronizationProfileGuid = synchronizationProfile.Guid;

            return dbContext.KnownItemsLinks
                .FirstOrDefault(
                    dbLink =>
                        (dbLink.JiraLinkType == itemsLink.JiraLinkType)
                        && (
                            (dbLink.JiraIssue1Key == issue1Key && dbLink.JiraIssue2Key == issue2Key)
                            || (dbLink.JiraIssue1Key == issue2Key && dbLink.JiraIssue2Key == issue1Key)
                        )
                        && (dbLink.SyncProfileGuid == synchronizationProfileGuid)
                );
        }


        /// <summary>
        /// This is the same lookup as the Jira variant, but it matches on TFS link type and work
        /// item ids. It also accepts the ids in either order within the given profile.
        /// </summary>
        public virtual Option<KnownItemsLink> FindLinkInDbByTfsPart(SynchronizationProfile synchronizationProfile, ItemsLink itemsLink,
            SynchronizerDbContext dbContext)
        {
            if (itemsLink.TfsWorkItem1Id.IsNone || itemsLink.TfsWorkItem2Id.IsNone)
            {
                throw new SynchronizationException($"Cannot find link ({itemsLink}) in database because at least one work item id in links model is missing");
            }

            int workItem1Id = itemsLink.TfsWorkItem1Id.ValueUnsafe();
            int workItem2Id = itemsLink.TfsWorkItem2Id.ValueUnsafe();
            Guid synchronizationProfileGuid = synchronizationProfile.Guid;

            return dbContext.KnownItemsLinks
                .FirstOrDefault(
                    dbLink =>
                        (dbLink.TfsLinkType == itemsLink.TfsLinkType)
                        && (
                            (dbLink.TfsWorkItem1Id == workItem1Id && dbLink.TfsWorkItem2Id == workItem2Id)
                            || (dbLink.TfsWorkItem1Id == workItem2Id && dbLink.TfsWorkItem2Id == workItem1Id)
                        )
                        && (dbLink.SyncProfileGuid == synchronizationProfileGuid)
                );
        }


        public void AddKnownItemsLinkIntoDb(SynchronizerDbContext dbContext, KnownItemsLink knownItemsLink)
        {
            dbContext.KnownItemsLinks.Add(knownItemsLink);
        }


        /// <summary>
        /// Finds the row in the context with the same Id. Unlike the Find methods, it returns null,
        /// not None, when no row matches.
        /// </summary>
        public KnownItemsLink GetKnownItemsLinkFromDbContext(SynchronizerDbContext dbContext, KnownItemsLink knownItemsLink)
        {
            return dbContext.KnownItemsLinks.FirstOrDefault(dbLink => dbLink.Id == knownItemsLink.Id);
        }


        public void RemoveKnownItemsLinkFromDb(SynchronizerDbContext dbContext, KnownItemsLink knownItemsLink)
        {
            dbContext.KnownItemsLinks.Remove(knownItemsLink);
        }
    }
}
