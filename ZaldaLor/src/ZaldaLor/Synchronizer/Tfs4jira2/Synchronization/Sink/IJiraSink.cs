/*
 * Declares how to save a Jira issue model. The argument is marked [NotNull], and since the method
 * returns nothing, failures can only surface as exceptions.
 */
using JetBrains.Annotations;
using ZaldaLor.Synchronizer.Connectors.Jira.Models;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraFields;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sink
{
	public interface IJiraSink
	{
		void SaveJiraIssue([NotNull] IJiraIssue jiraIssueModel);
    }
}
