/*
 * Refreshes the stored Git repositories and their project names as a background job. Each
 * DoWorkAsync call runs FetchAllGitReposWithProjectsNamesAndSave synchronously, logs start, finish
 * or failure under one fresh id, and then returns a delay of the configured interval. Exceptions
 * are logged and swallowed, so a failed update still leads to the usual wait.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using ZaldaLor.Synchronizer.Common;
using ZaldaLor.Synchronizer.Common.Workers;
using ZaldaLor.Synchronizer.Services.Checkins;

namespace ZaldaLor.Synchronizer.Services.Workers;

[ExcludeFromCodeCoverage]
public class RepositoryProjectsUpdateWorker : LongRunningWorker
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(RepositoryProjectsUpdateWorker));
    private const string SCANNING_INTERVAL_CONFIG_KEY = "gitRepositoriesProjectsNamesUpdateIntervalInMinutes";

    private readonly TimeSpan scanningInterval;
    private readonly RepositoryProjectService repositoryProjectService;
    private readonly IDelay delay;

    public RepositoryProjectsUpdateWorker(RepositoryProjectService repositoryProjectService, IDelay delay, IConfigService configService)
    {
        this.repositoryProjectService = repositoryProjectService ?? throw new ArgumentNullException(nameof(repositoryProjectService));
        this.delay = delay ?? throw new ArgumentNullException(nameof(delay));

        // The default is 10 minutes. The value is not clamped, so a configured 0 gives a zero
        // interval between runs.
        var scanningIntervalInMinutes = configService.Get(SCANNING_INTERVAL_CONFIG_KEY, 10);
        scanningInterval = TimeSpan.FromMinutes(scanningIntervalInMinutes);
    }

    /// <summary>
    /// The id ties together the log lines of a single update run.
    /// </summary>
    protected override Task DoWorkAsync(CancellationToken cancellationToken)
    {
        var id = Guid.NewGuid();

        try
        {
            Log.Debug($"Updating all projects names ({id:D})");
            repositoryProjectService.FetchAllGitReposWithProjectsNamesAndSave();
            Log.Debug($"Finish updating all projects names ({id:D})");
        }
        catch (Exception e)
        {
            Log.Warn($"Error updating all projects names ({id:D})", e);
        }

        // The returned delay completes after the interval or on cancellation. It does not
        // interrupt the update, which has already finished.
        return delay.Delay(scanningInterval, cancellationToken);
    }
}
