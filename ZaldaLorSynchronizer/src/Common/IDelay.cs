/*
 * Abstraction over a cancellable wait, so callers can substitute their own delay.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaLor.Synchronizer.Common
{
    public interface IDelay
    {
        Task Delay(TimeSpan waitFor, CancellationToken cancellationToken);
    }
}
