/*
 * Collects the commits of a TFS Git repository's pushes within a date window, in batches capped by
 * push and commit counts. Each public scan asks the client for an uncapped push list, widened by a
 * day at one end of the window. It then trims that list to the exact bound and passes it to
 * ScanPushes. ScanPushes fetches each push's commits in list order and stops at either cap. The
 * result reports how many pushes were consumed and the oldest and newest push dates among them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Domain.scan;
using ZaldaLor.Synchronizer.Models.Git;


namespace ZaldaLor.Synchronizer.Services
{
    public class TfsGitScanningService : ITfsGitScanningService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsGitScanningService));
        private readonly ITfsGitClient tfsGitClient;

        private const int PUSHES_PER_SCAN_LIMIT = 100;
        private const int COMMITS_PER_SCAN_LIMIT = 500;
        private const int CONCURRENT_TASKS = 4;

        public TfsGitScanningService(ITfsGitClient tfsGitClient)
        {
            this.tfsGitClient = tfsGitClient ?? throw new ArgumentNullException("tfsGitClient");
        }

        public class TfsGitScanResult
        {
            /// <summary>
            /// Commits from all included pushes, concatenated in the order the pushes were scanned.
            /// </summary>
            public List<Commit> Commits;
            public DateTime? OldestRetrievedPushDateTime;
            public DateTime? LatestRetrievedPushDateTime;
            /// <summary>
            /// Count of pushes whose commits were fetched; pushes beyond it in the input list were
            /// not scanned.
            /// </summary>
            public int PushesIncluded;

            public TfsGitScanResult()
            {
                Commits = new List<Commit>();
            }
        }

        public TfsGitScanResult ScanCommitsUpFromDate(TfsRepository tfsRepository, string gitRepoId, DateTime newerThan)
        {
            Log.Debug("Scan repository " + tfsRepository.Url + " : " + gitRepoId + " up from date: " + newerThan.ToString("O"));

            // The fetch starts at midnight of the day before newerThan, a wider range than needed.
            // The strict > filter below sets the exact cutoff, so a push stamped exactly at
            // newerThan is left out.
            var oneDayEarlier = PreviousDay(newerThan);

            var tfsGitPushesAll = tfsGitClient.FetchPushesList(
                    tfsRepository,
                    gitRepoId,
                    oneDayEarlier,
                    null,
                    int.MaxValue);

            var tfsGitPushesNewerThan = tfsGitPushesAll.Where(push => push.Date > newerThan);

            Log.Debug("Found " + tfsGitPushesNewerThan.Count() + " pushes newer than given date");

            // ScanPushes keeps pushes from the start of its list when a cap is hit, so reversing
            // here decides which end of the window survives. Down-scans keep the client's order.
            var tfsGitPushesNewerThanReversed = tfsGitPushesNewerThan.Reverse();

            var result = ScanPushes(tfsRepository, gitRepoId, tfsGitPushesNewerThanReversed.ToList());

            return result;
        }

        public TfsGitScanResult ScanCommitsDownFromDate(
            TfsRepository tfsRepository,
            string gitRepoId,
            DateTime olderThan,
            DateTime? limit)
        {
            Log.Debug("Scan repository " + tfsRepository.Url + " : " + gitRepoId + " down from date: " + olderThan.ToString("O"));

            // The upper bound is midnight after olderThan, and limit (possibly null) is the lower
            // bound. The strict < filter below removes pushes at or after olderThan.
            var oneDayLater = NextDay(olderThan);

            var tfsGitPushesAll = tfsGitClient.FetchPushesList(
                    tfsRepository,
                    gitRepoId,
                    limit,
                    oneDayLater,
                    int.MaxValue);

            var tfsGitPushesOlderThan = tfsGitPushesAll.Where(push => push.Date < olderThan);

            Log.Debug("Found " + tfsGitPushesOlderThan.Count() + " pushes older than given date");

            var result = ScanPushes(
                tfsRepository,
                gitRepoId,
                tfsGitPushesOlderThan.ToList());

            return result;
        }

        private TfsGitScanResult ScanPushes(TfsRepository tfsRepository, string gitRepoId, List<Push> tfsGitPushes)
        {
            var result = new TfsGitScanResult();
            var newCommits = new List<Commit>();
            foreach (var push in tfsGitPushes)
            {
                var commits = tfsGitClient.FetchPushCommits(tfsRepository, gitRepoId, push.PushId);

                newCommits.AddRange(commits);

                // Dates are updated before the cap checks, so the push that triggers a stop still
                // counts toward the range.
                if (!result.OldestRetrievedPushDateTime.HasValue || result.OldestRetrievedPushDateTime > push.Date)
                {
                    result.OldestRetrievedPushDateTime = push.Date;
                }

                if (!result.LatestRetrievedPushDateTime.HasValue || result.LatestRetrievedPushDateTime < push.Date)
                {
                    result.LatestRetrievedPushDateTime = push.Date;
                }

                result.PushesIncluded++;

                // Checked after incrementing, so no more than PUSHES_PER_SCAN_LIMIT pushes are
                // ever scanned.
                if (result.PushesIncluded >= PUSHES_PER_SCAN_LIMIT)
                {
                    Log.DebugFormat("Reached max pushes limit, scanned {0} pushes", result.PushesIncluded);
                    break;
                }

                // Checked only after a whole push is added, so the total can overshoot. A first
                // push with 600 commits yields all 600 and ends the scan.
                if (newCommits.Count >= COMMITS_PER_SCAN_LIMIT)
                {
                    Log.DebugFormat("Commits limit has been exceeded, scanned {0} commits", newCommits.Count);
                    break;
                }
            }

            result.Commits.AddRange(newCommits);

            Log.DebugFormat(
                "Scan repository {0} : {1} finished, processed {2} pushes, {3} left",
                tfsRepository.Url,
                gitRepoId,
                result.PushesIncluded,
                (tfsGitPushes.Count - result.PushesIncluded)
                );

            return result;
        }

        private static DateTime NextDay(DateTime dateTime)
        {
            return dateTime.Date.AddDays(1);
        }

        private static DateTime PreviousDay(DateTime dateTime)
        {
            // For dates within the first day of the DateTime range, this returns tick zero instead
            // of letting AddDays(-1) throw ArgumentOutOfRangeException.
            if (dateTime.Date < new DateTime(0).AddDays(1))
            {
                return new DateTime(0);
            }
            else
            {
                return dateTime.Date.AddDays(-1);
            }
        }
    }
}
