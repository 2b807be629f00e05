/*
 * Finds the commits to index for each Git repository id of one TFS repository, using two date
 * windows kept on the repository record. For each id, an upward scan takes commits pushed after
 * the latest scanned date and a downward scan takes commits pushed before the oldest scanned date.
 * Found commits go into the scanning context as index items, and the two window dates are widened
 * as newer or older pushes are seen. The last scan time is stamped at the end, and the context is
 * saved once after every id has been tried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Microsoft.VisualStudio.Services.Common;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.scan;

namespace ZaldaLor.Synchronizer.Services.Checkins
{
    public class GitRepoPushScanner : IGitRepoPushScanner
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(GitRepoPushScanner));

        /// <summary>
        /// Config key for a boolean, read with a default of false, that turns on the commit date
        /// check in ShouldAddCommit.
        /// </summary>
        private const string GIT_PUSH_DATE_FOR_COMMITS = "gitUseCommittedDate";

        private readonly ITfsGitScanningService tfsGitScanningService;
        private readonly IConfigService configService;

        public GitRepoPushScanner(IConfigService configService, ITfsGitScanningService tfsGitScanningService)
        {
            this.tfsGitScanningService = tfsGitScanningService ?? throw new ArgumentNullException(nameof(tfsGitScanningService));
            this.configService = configService ?? throw new ArgumentNullException(nameof(configService));
        }

        public void RunScanForGit(IRepositoryScanningContext context, TfsRepository tfsRepository, IEnumerable<string> gitRepoIds)
        {
            // Both window bounds are captured once before the loop, so every repo id is scanned
            // from the same starting dates, even after an earlier id has already moved the stored
            // dates.
            var oldestScanned = DateTime.SpecifyKind(tfsRepository.OldestScannedItemUtc, DateTimeKind.Utc);
            var latestScanned = DateTime.SpecifyKind(tfsRepository.LatestScannedItemUtc, DateTimeKind.Utc);
            DateTime? gitStartDate = tfsRepository.GitStartDate == null ? (DateTime?)null : DateTime.SpecifyKind(tfsRepository.GitStartDate.Value, DateTimeKind.Utc);

            var verifyDateOfCommit = configService.Get(GIT_PUSH_DATE_FOR_COMMITS, false);
            // A failure on one id is logged and the remaining ids are still scanned. Commits and
            // dates already recorded for the failing id before the exception stay in place.
            gitRepoIds.ForEach(id =>
            {
                try
                {
                    // Items from the upward scan are built with the flag set to true, and items
                    // from the downward scan with the flag set to false.
                    var upwardScanResult = tfsGitScanningService.ScanCommitsUpFromDate(tfsRepository, id, latestScanned);

                    context.GitCommitIndexItems.AddRange(upwardScanResult.Commits.Select(commit =>
                    {
                        Log.Debug("adding commit into indexItems: " + commit.CommitId);
                        return new GitCommitIndexItem(tfsRepository, id, commit.CommitId, true);
                    }));
                    // This compares against the stored value, which earlier ids may have raised
                    // already, so after the loop LatestScannedItemUtc holds the newest push seen
                    // across all ids.
                    if (IsLastScannedLatestNewerThanCurrent(tfsRepository, upwardScanResult))
                    {
                        tfsRepository.LatestScannedItemUtc = upwardScanResult.LatestRetrievedPushDateTime.Value;
                        Log.Debug("Saving LatestScannedItemUtc date: " + tfsRepository.LatestScannedItemUtc.ToString("O"));
                    }

                    // gitStartDate is passed as a lower bound for the downward scan. It can be
                    // null when the repository has no start date.
                    var downwardScanResult = tfsGitScanningService.ScanCommitsDownFromDate(tfsRepository, id, oldestScanned, gitStartDate);

                    // Only downward results go through ShouldAddCommit. Upward commits are always
                    // added.
                    context.GitCommitIndexItems.AddRange(downwardScanResult.Commits.Filter(ShouldAddCommit(verifyDateOfCommit, gitStartDate)).Select(commit =>
                    {
                        Log.Debug("adding commit into indexItems: " + commit.CommitId);
                        return new GitCommitIndexItem(tfsRepository, id, commit.CommitId, false);
                    }));
                    // In the same way as the upward case, OldestScannedItemUtc ends up as the
                    // oldest push seen across all ids.
                    if (IsLastScannedOldestOlderThanCurrent(tfsRepository, downwardScanResult))
                    {
                        tfsRepository.OldestScannedItemUtc = downwardScanResult.OldestRetrievedPushDateTime.Value;
                        Log.Debug("Saving OldestScannedItemUtc date: " + tfsRepository.OldestScannedItemUtc.ToString("O"));
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("We had trouble saving some commits for repo id: '" + id + "'. We will ignore this repo and continue scanning others", ex);
                }
            });

            // This is stamped even when every id failed.
            tfsRepository.LastScanUtc = DateTime.UtcNow;
            Log.Debug("Saving last scan UTC date: " + tfsRepository.LastScanUtc.ToString("O"));
            context.SaveChanges();
        }

        /// <summary>
        /// Returns a predicate that keeps every commit unless the config flag is on and a start
        /// date exists. In that case, a commit dated the same day as the start date or later is
        /// kept, and one dated the day before is dropped.
        /// </summary>
        private static Func<Models.Git.Commit, bool> ShouldAddCommit(bool verifyDateOfCommit, DateTime? gitStartDate)
        {
            return commit =>
            {
                if (verifyDateOfCommit && gitStartDate.HasValue)
                {
                    return commit.CommitDate >= gitStartDate;
                }

                return true;
            };
        }

        /// <summary>
        /// Returns false when the scan found no pushes (no date), so the stored date is left
        /// unchanged.
        /// </summary>
        private static bool IsLastScannedOldestOlderThanCurrent(TfsRepository tfsRepository, TfsGitScanningService.TfsGitScanResult tfsGitScanResult)
        {
            if (tfsGitScanResult.OldestRetrievedPushDateTime.HasValue && tfsGitScanResult.OldestRetrievedPushDateTime < tfsRepository.OldestScannedItemUtc)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false when the scan found no pushes (no date) or the newest push is not later
        /// than the stored date.
        /// </summary>
        private static bool IsLastScannedLatestNewerThanCurrent(TfsRepository tfsRepository, TfsGitScanningService.TfsGitScanResult tfsGitScanResult)
        {
            if (tfsGitScanResult.LatestRetrievedPushDateTime.HasValue && tfsGitScanResult.LatestRetrievedPushDateTime > tfsRepository.LatestScannedItemUtc)
            {
                return true;
            }
            return false;
        }
    }
}
