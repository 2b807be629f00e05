/*
 * Declares ordering for initial synchronization. Mapped TFS type names are split into an ordered
 * list of groups, and Jira issues, held as raw JSON tokens, are put into a sync order.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services.Jira;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Services.Initial
{
    public interface IInitialSyncItemsSorter
    {
      IList<IList<String>> SortTfsTypes(IEnumerable<String> allMappedTypes);

      IEnumerable<JToken> SortJiraIssuesForInitialSync(IEnumerable<JToken> jiraIssues);
    }
}
