/*
 * Runs the mail notification service's RunTask and then returns a fixed one-minute delay that
 * honours cancellation.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Common;
using ZaldaLor.Synchronizer.Common.Workers;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;

namespace ZaldaLor.Synchronizer.Services.Workers;

[ExcludeFromCodeCoverage]
public class MailNotificationWorker : LongRunningWorker
{
    private readonly MailNotificationService mailNotificationService;
    private readonly IDelay delay;
    private static readonly TimeSpan scanningInterval = TimeSpan.FromMinutes(1);

    public MailNotificationWorker(MailNotificationService mailNotificationService, IDelay delay)
    {
        this.mailNotificationService = mailNotificationService ?? throw new ArgumentNullException(nameof(mailNotificationService));
        this.delay = delay ?? throw new ArgumentNullException(nameof(delay));
    }

    protected override Task DoWorkAsync(CancellationToken cancellationToken)
    {
        // Nothing here catches exceptions, so an exception from RunTask leaves DoWorkAsync before
        // any delay task is created.
        mailNotificationService.RunTask();

        return delay.Delay(scanningInterval, cancellationToken);
    }
}
