/*
 * Declares how to turn a Jira issue JSON token into the IJiraIssue model used during
 * synchronization, within a synchronization context. Both arguments are marked [NotNull].
 */
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using ZaldaLor.Synchronizer.Connectors.Jira;
using ZaldaLor.Synchronizer.Connectors.Jira.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Models.Jira;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraFields;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira.Hierarchy;
using ZaldaLor.Synchronizer.Tfs4jira2.Utils;
using Task = System.Threading.Tasks.Task;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Connectors.Generic;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;


namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira
{
	public interface IJiraIssueFactory
	{
		/// <summary>
		/// The model becomes available only when the returned task completes, so callers must await
		/// it before touching the issue.
		/// </summary>
		Task<IJiraIssue> CreateJiraIssueModelAsync(
			[NotNull] SynchronizationContext context,
			[NotNull] JToken jToken);
    }
}
