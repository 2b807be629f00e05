/*
 * Declares how to fetch the comments of a Jira issue as raw JSON tokens within a synchronization
 * context, asynchronously returning them as a List of JToken values.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Models.Jira;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using ZaldaLor.Synchronizer.Utils;

using System.Threading;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira
{
	public interface IJiraCommentSource
	{
		Task<List<JToken>> GetJiraComments(IJiraIssue jiraIssue, SynchronizationContext context);
    }
}
