/*
 * Keeps the stored records of item links between Jira issues and TFS work items consistent with
 * the links each side reports. UpdateDatabaseAndTellIfItemsLinkIsKnown looks up the stored record
 * by the Jira part and by the TFS part. AreDbKnownLinksCorrupted checks whether those records
 * disagree with what was reported. If they do, FixCorruptedLinksInDb rewrites them. The bulk add
 * and remove methods each open their own database context, stage every change through
 * KnownItemsLinksFacade, and call SaveChanges once at the end. That makes SaveChanges the only
 * point where staged changes reach the database.
 */
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using log4net;
using ZaldaLor.Synchronizer.Db;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using System;
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services
{
	public class KnownItemsLinksService
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(KnownItemsLinksService));
		private readonly KnownItemsLinksFacade knownItemsLinksFacade;

		public KnownItemsLinksService(KnownItemsLinksFacade knownItemsLinksFacade)
		{
			this.knownItemsLinksFacade = knownItemsLinksFacade;
		}

		/// <summary>
		/// Returns true only when the stored records agree with the reported links and at least one
		/// record was found. Any repair returns false, so the caller treats the link as unknown. If
		/// both options are None, AreDbKnownLinksCorrupted throws and the context is still disposed
		/// by the using block.
		/// </summary>
		public virtual bool UpdateDatabaseAndTellIfItemsLinkIsKnown(
			Option<ItemsLink> itemsLinkFromJira,
			Option<ItemsLink> itemsLinkFromTfs,
			string issueKey, int workItemId,
			SynchronizationProfile synchronizationProfile)
		{
			using (SynchronizerDbContext dbContext = DbContextProvider.GetContext())
			{
				// Bind leaves the lookup as None when that side reported no link, so a missing
				// side never queries the database.
				Option<KnownItemsLink> knownItemsLinkByJira = itemsLinkFromJira
					.Bind(link => knownItemsLinksFacade.FindLinkInDbByJiraPart(synchronizationProfile, link, dbContext));
				Option<KnownItemsLink> knownItemsLinkByTfs = itemsLinkFromTfs
					.Bind(link => knownItemsLinksFacade.FindLinkInDbByTfsPart(synchronizationProfile, link, dbContext));

				if (AreDbKnownLinksCorrupted(knownItemsLinkByJira, knownItemsLinkByTfs, itemsLinkFromJira, itemsLinkFromTfs, issueKey, workItemId))
				{
					FixCorruptedLinksInDb(itemsLinkFromJira, itemsLinkFromTfs, synchronizationProfile, dbContext, knownItemsLinkByJira, knownItemsLinkByTfs);
					return false;
				}

				return knownItemsLinkByJira.IsSome || knownItemsLinkByTfs.IsSome;
			}
		}

		/// <summary>
		/// Removes every record found by either lookup. When both sides reported the link, it
		/// re-adds a record built from the Jira version. When only one side reported it, nothing is
		/// added back and the link stays removed.
		/// </summary>
		private void FixCorruptedLinksInDb(Option<ItemsLink> itemsLinkFromJira, Option<ItemsLink> itemsLinkFromTfs, SynchronizationProfile synchronizationProfile, SynchronizerDbContext dbContext, Option<KnownItemsLink> knownItemsLinkByJira, Option<KnownItemsLink> knownItemsLinkByTfs)
		{
			knownItemsLinkByJira.IfSome(linkToRemove => { knownItemsLinksFacade.RemoveKnownItemsLinkFromDb(dbContext, linkToRemove); });
			knownItemsLinkByTfs.IfSome(linkToRemove => { knownItemsLinksFacade.RemoveKnownItemsLinkFromDb(dbContext, linkToRemove); });
			if (itemsLinkFromJira.IsSome && itemsLinkFromTfs.IsSome)
			{
				AddItemsLinkIntoDb(dbContext, synchronizationProfile, itemsLinkFromJira.ValueUnsafe());
			}
			dbContext.SaveChanges();
		}

		/// <summary>
		/// Chooses a check by which sides reported the link. Both sides present means both lookups
		/// must have found the same record. A single side means the record found for it must pair
		/// the given issue key with the given work item id.
		/// </summary>
		public virtual bool AreDbKnownLinksCorrupted(Option<KnownItemsLink> knownItemsLinkForJira, Option<KnownItemsLink> knownItemsLinkForTfs,
			Option<ItemsLink> itemsLinkFromJira, Option<ItemsLink> itemsLinkFromTfs, string isueKey, int workItemId)
		{
			if (BothLinksArePresent(ref itemsLinkFromJira, ref itemsLinkFromTfs))
			{
				// Both lookups finding nothing also counts as corrupted. The fix then removes
				// nothing and stores the Jira link as a new record.
				return ShouldRemoveBothLinks(knownItemsLinkForJira, knownItemsLinkForTfs);
			}
			if (OnlyJiraLinkIsPresent(ref itemsLinkFromJira, ref itemsLinkFromTfs))
			{
				return ShouldRemoveJiraLinkFromDb(knownItemsLinkForJira, isueKey, workItemId);
			}
			if (OnlyTfsLinkIsPresent(itemsLinkFromJira, itemsLinkFromTfs))
			{
				return ShouldRemoveTfsLinkFromDb(knownItemsLinkForTfs, isueKey, workItemId);
			}
			throw new ArgumentException($"Error while synchronization links between issue {isueKey} and work item {workItemId}." +
				" Both itemsLinkFromJira and itemsLinkFromTfs cannot be empty");
		}

		public virtual void AddItemsLinksIntoDb(IList<ItemsLink> itemsLinks, SynchronizationProfile synchronizationProfile)
		{
			using (var dbContext = DbContextProvider.GetContext())
			{
				foreach (ItemsLink itemsLink in itemsLinks)
				{
					Log.Debug($"Adding link: {itemsLink} to DB");
					AddItemsLinkIntoDb(dbContext, synchronizationProfile, itemsLink);
				}

				dbContext.SaveChanges();
			}
		}

		public virtual void RemoveItemsLinksFromDbByJiraPart(IList<ItemsLink> itemsLinksToRemove, SynchronizationProfile synchronizationProfile)
		{
			using (var dbContext = DbContextProvider.GetContext())
			{
				foreach (var itemsLink in itemsLinksToRemove)
				{
					Log.Debug($"Trying to remove link: {itemsLink} from DB");
					var knownItemsLink = knownItemsLinksFacade.FindLinkInDbByJiraPart(synchronizationProfile, itemsLink, dbContext);
					knownItemsLink.IfSome(link => knownItemsLinksFacade.RemoveKnownItemsLinkFromDb(dbContext, link));
				}
				dbContext.SaveChanges();
			}
		}

		public virtual void RemoveItemsLinksFromDbByTfsPart(IList<ItemsLink> itemsLinksToRemove, SynchronizationProfile synchronizationProfile)
		{
			using (var dbContext = DbContextProvider.GetContext())
			{
				foreach (var itemsLink in itemsLinksToRemove)
				{
					Log.Debug($"Trying to remove link: {itemsLink} from DB");
					var knownItemsLink = knownItemsLinksFacade.FindLinkInDbByTfsPart(synchronizationProfile, itemsLink, dbContext);
					knownItemsLink.IfSome(link => knownItemsLinksFacade.RemoveKnownItemsLinkFromDb(dbContext, link));
				}
				dbContext.SaveChanges();
			}
		}

		/// <summary>
		/// Only stages the record, tagged with the profile Guid, and every caller runs SaveChanges
		/// itself afterwards.
		/// </summary>
		private void AddItemsLinkIntoDb(SynchronizerDbContext dbContext, SynchronizationProfile synchronizationProfile, ItemsLink itemsLink)
		{
			var knownItemsLink = new KnownItemsLink(itemsLink, synchronizationProfile.Guid);
			knownItemsLinksFacade.AddKnownItemsLinkIntoDb(dbContext, knownItemsLink);
		}

		private bool OnlyTfsLinkIsPresent(Option<ItemsLink> itemsLinkFromJira, Option<ItemsLink> itemsLinkFromTfs)
		{
			return itemsLinkFromJira.IsNone && itemsLinkFromTfs.IsSome;
		}

		private bool OnlyJiraLinkIsPresent(ref Option<ItemsLink> itemsLinkFromJira, ref Option<ItemsLink> itemsLinkFromTfs)
		{
			return itemsLinkFromJira.IsSome && itemsLinkFromTfs.IsNone;
		}

		private bool BothLinksArePresent(ref Option<ItemsLink> itemsLinkFromJira, ref Option<ItemsLink> itemsLinkFromTfs)
		{
			return itemsLinkFromJira.IsSome && itemsLinkFromTfs.IsSome;
		}

		/// <summary>
		/// Compares the two options with Equals, so the outcome depends on KnownItemsLink equality.
		/// </summary>
		private bool ShouldRemoveBothLinks(Option<KnownItemsLink> knownItemsLinkForJira, Option<KnownItemsLink> knownItemsLinkForTfs)
		{
			return knownItemsLinkForJira.IsNone || !knownItemsLinkForJira.Equals(knownItemsLinkForTfs);
		}

		/// <summary>
		/// No stored record means nothing to repair. Example for a record with JiraIssue1Key A-1,
		/// TfsWorkItem1Id 10, JiraIssue2Key B-2 and TfsWorkItem2Id 20: (A-1, 10) and (B-2, 20)
		/// match, while (A-1, 20) or (C-3, 20) are corrupted.
		/// </summary>
		private bool ShouldRemoveJiraLinkFromDb(Option<KnownItemsLink> knownItemsLinkForJira, string isueKey, int workItemId)
		{
			return knownItemsLinkForJira.Match(
				dbLink =>
				{
					if (dbLink.JiraIssue1Key.Equals(isueKey))
					{
						return !dbLink.TfsWorkItem1Id.Equals(workItemId);
					}
					return !dbLink.JiraIssue2Key.Equals(isueKey) || !dbLink.TfsWorkItem2Id.Equals(workItemId);
				},
				() => false);
		}

		/// <summary>
		/// Mirrors the Jira check with the work item id used as the key. With the same record, (10,
		/// A-1) matches and (10, B-2) is corrupted.
		/// </summary>
		private bool ShouldRemoveTfsLinkFromDb(Option<KnownItemsLink> knownItemsLinkForTfs, string isueKey, int workItemId)
		{
			return knownItemsLinkForTfs.Match(
				dbLink =>
				{
					if (dbLink.TfsWorkItem1Id.Equals(workItemId))
					{
						return !dbLink.JiraIssue1Key.Equals(isueKey);
					}
					return !dbLink.TfsWorkItem2Id.Equals(workItemId) || !dbLink.JiraIssue2Key.Equals(isueKey);
				},
				() => false);
		}
	}
}
