/*
 * Declares how to decide whether a Jira issue type id, within a sync profile, denotes an epic.
 */
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Jira.Models;
using ZaldaLor.Synchronizer.Domain.Entity;
using LanguageExt;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira.Hierarchy
{
	public interface IJiraEpicChecker
	{
		bool IsIssueEpic(SyncProfile syncProfile, string issueTypeId);
	}
}
