/*
 * Declares scanning commits in a Git repository of a TfsRepository. One scan goes up from a date;
 * the other goes down from a date with an optional lower bound. Both return TfsGitScanResult.
 */
using ZaldaLor.Synchronizer.Domain.scan;
using System;

namespace ZaldaLor.Synchronizer.Services
{
    public interface ITfsGitScanningService
    {
        TfsGitScanningService.TfsGitScanResult ScanCommitsUpFromDate(TfsRepository tfsRepository, string gitRepoId, DateTime newerThan);
        TfsGitScanningService.TfsGitScanResult ScanCommitsDownFromDate(TfsRepository tfsRepository, string gitRepoId, DateTime olderThan, DateTime? newerThan);
    }
}
