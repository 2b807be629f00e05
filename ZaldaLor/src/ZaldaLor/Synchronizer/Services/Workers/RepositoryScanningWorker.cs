/*
 * Fetches commit details for every repository on a fixed one-minute cycle. Each DoWorkAsync call
 * runs the fetch synchronously, logs start, finish or failure under one fresh id, and then returns
 * a delay that honours cancellation. Exceptions from the fetch are logged and swallowed, so a
 * failed run still ends with the delay.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using ZaldaLor.Synchronizer.Common;
using ZaldaLor.Synchronizer.Common.Workers;

namespace ZaldaLor.Synchronizer.Services.Workers;

[ExcludeFromCodeCoverage]
public class RepositoryScanningWorker : LongRunningWorker
{
    private readonly ICheckinsScanningService checkinsScanningService;
    private readonly IDelay delay;

    private static readonly ILog Log = LogManager.GetLogger(typeof(RepositoryScanningWorker));
    private readonly static TimeSpan ScanningInterval = TimeSpan.FromMinutes(1);

    public RepositoryScanningWorker(ICheckinsScanningService checkinsScanningService, IDelay delay)
    {
        this.checkinsScanningService = checkinsScanningService ?? throw new ArgumentNullException(nameof(checkinsScanningService));
        this.delay = delay ?? throw new ArgumentNullException(nameof(delay));
    }

    protected override Task DoWorkAsync(CancellationToken cancellationToken)
    {
        // The id correlates this run's debug and warning log entries.
        var id = Guid.NewGuid();

        try
        {
            Log.Debug($"Repository scanning started ({id:D})");
            checkinsScanningService.FetchCommitDetailsForAllRepositories();
            Log.Debug($"Repository scanning finished ({id:D})");
        }
        catch (Exception e)
        {
            Log.Warn($"Error scanning repository ({id:D})", e);
        }

        return delay.Delay(ScanningInterval, cancellationToken);
    }
}
