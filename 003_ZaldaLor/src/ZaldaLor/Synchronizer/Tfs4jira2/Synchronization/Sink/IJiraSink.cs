using JetBrains.Annotations;
using ZaldaLor.Synchronizer.Connectors.Jira.Connectors.Jira;
using ZaldaLor.Synchronizer.Connectors.Jira.Connectors.Jira.Real;
using ZaldaLor.Synchronizer.Connectors.Jira.Connectors.Jira.Real.Api;
using ZaldaLor.Synchronizer.Connectors.Jira.Models;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Extensions;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraFields;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Synchronizer.Services.FeatureToggling;
using ZaldaLor.Synchronizer.Connectors.Generic;
using ZaldaLor.Synchronizer.Synchronizer.Services.Logging;
using ZaldaLor.Synchronizer.Connectors.Generic.Core;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sink
{
	/// <summary>
	/// Writes the state of an issue model back to the issue tracker.
	/// </summary>
	public interface IJiraSink
	{
		void SaveJiraIssue([NotNull] IJiraIssue jiraIssueModel);
    }
}
