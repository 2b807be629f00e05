/*
 * Implements IDelay with Task.Delay; a cancelled token ends the wait with a TaskCanceledException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaLor.Synchronizer.Common
{
    public class Delayer : IDelay
    {
        public async Task Delay(TimeSpan waitFor, CancellationToken cancellationToken)
        {
            await Task.Delay(waitFor, cancellationToken);
        }
    }
}
