/*
 * Runs check-in scanning as a repeating background job. Each DoWorkAsync call runs MaybeRunAll
 * synchronously, tags its start, end and error log lines with a fresh id, and then returns a delay
 * of the configured interval in minutes. Exceptions from the scan are logged and swallowed. As a
 * result, the returned delay is still produced after a failed scan.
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
public class CheckinsScanningWorker : LongRunningWorker
{
    private const string SCANNING_INTERVAL_CONFIG_KEY = "checkinsScanningIntervalInMinutes";
    private const int DEFAULT_SCANNING_INTERVAL_IN_MINUTES = 1;
    private static readonly ILog Log = LogManager.GetLogger(typeof(CheckinsScanningWorker));

    private readonly CheckinsScanningService checkinsScanningService;
    private readonly TimeSpan scanningInterval;
    private readonly IDelay delay;

    public CheckinsScanningWorker(
        CheckinsScanningService checkinsScanningService,
        IConfigService configService,
        IDelay delay)
    {
        this.checkinsScanningService = checkinsScanningService;

        // The interval falls back to 1 minute when the key is not configured.
        var scanningIntervalInMinutes = configService.Get(SCANNING_INTERVAL_CONFIG_KEY, DEFAULT_SCANNING_INTERVAL_IN_MINUTES);

        scanningIntervalInMinutes = Math.Max(scanningIntervalInMinutes, 1); // 1 minute is the minimum.
        // For example, a configured 0 or -5 becomes 1 minute, while 15 stays 15 minutes.
        scanningInterval = TimeSpan.FromMinutes(scanningIntervalInMinutes);

        this.delay = delay;
    }

    protected override Task DoWorkAsync(CancellationToken cancellationToken)
    {
        // The id lets the start, finish and error lines of one scan be matched in the log.
        var id = Guid.NewGuid();

        try
        {
            Log.Debug($"Starting checkins scanning ({id:D})");
            checkinsScanningService.MaybeRunAll();
            Log.Debug($"Finished checkins scanning ({id:D})");
        }
        catch (Exception e)
        {
            Log.Warn($"Error during checkins scanning ({id:D})", e);
        }

        // The scan has already finished by the time this task is returned. Only the wait honours
        // cancellationToken.
        return delay.Delay(scanningInterval, cancellationToken);
    }
}
