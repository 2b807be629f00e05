/*
 * Declares three operations: starting an asynchronous initial synchronization for a
 * SynchronizationContext, stopping one by its string guid and profile name, and setting Jira
 * read-only statuses for a Guid. Note that the guid is a string in the stop method but a Guid in
 * the status setter.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Services
{
    public interface IInitialSynchronizationService
    {
        Task InitialSynchronizeAsync(SynchronizationContext context, CancellationToken cancellationToken);
        void StopInitialSync(string guid, string profileName);
        void SetJiraReadOnlyStatuses(Guid guid, List<string> statuses);
    }
}
