/*
 * Declares how to read Jira data by issue key: the raw issue JSON, the issue model and its remote
 * links, plus the link types available in a profile. The methods take different context types: a
 * SynchronizationProfile, a SynchronizationContext or a SyncProfile entity.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Jira.Models;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Models.Jira;
using ZaldaLor.Synchronizer.Tfs4jira2.Utils;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraFields;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira.Hierarchy;
using ZaldaLor.Synchronizer.Utils.Jira;
using Task = System.Threading.Tasks.Task;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira
{
	/// <summary>
	///     Reads JIRA issue(s) related to one TFS work item and
	///     creates an artificial model out of it.
	/// </summary>
	public interface IJiraSource
	{

		/// <summary>
		/// Returns the raw JSON token, unlike GetIssueModel, which returns the IJiraIssue
		/// abstraction.
		/// </summary>
		JToken GetIssue(
			string issueKey,
			SynchronizationProfile context);

		/// <summary>
		/// Synchronous, unlike IJiraIssueFactory, which builds the same model type asynchronously
		/// from a token.
		/// </summary>
		IJiraIssue GetIssueModel(string issueKey, SynchronizationContext context);

		/// <summary>
		/// Takes the SyncProfile entity rather than a SynchronizationProfile or a context.
		/// </summary>
		IRemoteLinkCollection GetRemoteLinks(string issueKey, SyncProfile syncProfile);

		/// <summary>
		/// Link types come back as JiraLinkTypeWithLabels, a type nested in JiraSource.
		/// </summary>
		IList<JiraSource.JiraLinkTypeWithLabels> GetAvailableItemsLinkTypes(SynchronizationProfile syncProfile);
    }
}
