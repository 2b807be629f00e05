/*
 * Declares the Jira-to-TFS initial synchronization run, which is asynchronous and cancellable,
 * plus a setter for a list of Jira statuses treated as read-only.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Services.Jira;
using ZaldaLor.Synchronizer.Services.Selectors;
using ZaldaLor.Synchronizer.Tfs4jira2.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Tfs;
using ZaldaLor.Synchronizer.Utils.Jira;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Services.Initial
{
  public interface IInitialSynchronizationJiraToTfsService
  {
    /// <summary>
    /// The statuses are supplied under a Guid key, separately from the synchronization context that
    /// the run itself receives.
    /// </summary>
    void SetJiraReadOnlyStatuses(Guid guid, List<string> statuses);

    Task JiraToTfsInitialSync(SynchronizationContext context, CancellationToken cancellationToken);
  }
}
