/*
 * Answers whether a TFS work item already has a stored synchronization record for the same TFS
 * collection and URL, so a caller on the hierarchy path can tell that syncing it again would
 * create a duplicate. When an issue key is given, the answer is false and no query runs. Otherwise
 * each call opens one database context from the profile service and disposes it when the call
 * ends.
 */
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Services;
using System;
using System.Linq;
using System.Threading;
using System.Data.Entity;
using System.Threading.Tasks;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization
{
    public class DuplicateWorkItemsViaHierarchy
    {
        private readonly ISyncProfileService syncProfileService;

        public DuplicateWorkItemsViaHierarchy(ISyncProfileService syncProfileService)
        {
            this.syncProfileService = syncProfileService ??
                                      throw new ArgumentNullException(nameof(syncProfileService));
        }

        public async Task<bool> DuplicatedDueToHierarchySync(string issueKey, string workItemId,
            SyncProfile syncProfile, CancellationToken cancellationToken)
        {
            // The context is opened even when the issue key short-circuits the query. The using
            // declaration disposes it when the method returns. The query only checks whether a
            // matching row exists, so any match gives true.
            using var synchronizerDbContext = syncProfileService.GetContext();

            // if we have issue key, then case is handled via single synchronization and duplicate check is handled there
            return !string.IsNullOrEmpty(issueKey)
                ? false
                : await synchronizerDbContext.Synchronizations.Where(x =>
                        x.WorkItemId == workItemId && syncProfile.TfsCollection == x.SyncProfile.TfsCollection &&
                        syncProfile.TfsUrl == x.SyncProfile.TfsUrl)
                    .FirstOrDefaultAsync(cancellationToken) != null;
        }
    }
}
