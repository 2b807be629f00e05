/*
 * Runs the OnDemand probe on a fixed cadence: each work cycle calls the probing service once, then
 * waits one minute through IDelay. Because the probing service catches its own exceptions, a
 * failed probe still reaches the wait.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using ZaldaLor.Synchronizer.Common;
using ZaldaLor.Synchronizer.Common.Workers;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration
{
    public class OnDemandProbingWorker : LongRunningWorker
    {
        private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

        private readonly IDelay delay;  
        private readonly OnDemandProbingService service;  

        public OnDemandProbingWorker(OnDemandProbingService service, IDelay delay)  
        {  
            this.service = service ?? throw new ArgumentNullException(nameof(service));  
            this.delay = delay ?? throw new ArgumentNullException(nameof(delay));  
        }

        protected override async Task DoWorkAsync(CancellationToken cancellationToken)
        {
            await service.CallOnDemandForAction(cancellationToken).ConfigureAwait(false);
            // Waiting after the probe, not before it, means the first probe runs as soon as the
            // work cycle starts.
            await delay.Delay(Interval, cancellationToken).ConfigureAwait(false);
        }
    }
}
