/*
 * Declares a factory that builds one SingleSynchronizationCycle from a given
 * SynchronizationContext.
 */
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization;

namespace ZaldaLor.Synchronizer.Services
{
    public interface ISingleSynchronizationCycleFactory
    {
        SingleSynchronizationCycle Create(SynchronizationContext context);
    }
}
