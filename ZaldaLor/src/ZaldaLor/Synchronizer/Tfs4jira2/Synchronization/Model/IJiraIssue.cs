using System.Collections.Generic;
using JetBrains.Annotations;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Jira.Models;
using LanguageExt;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model
{
	/// <summary>
	///     An abstraction over a JIRA issue that's meant to hide the 3-nested dictionary
	///     and replace it with a nice model
	/// </summary>
	public interface IJiraIssue
	{
		string Key { get; }

		bool IsSubtask { get; }

		bool IsEpic { get; }

		/// <summary>
		/// The parent is an Option, and None means the issue has no parent.
		/// </summary>
		IssueField<Option<string>> Parent { get; }

		[CanBeNull]
		dynamic ParentKey { get; }

		IRemoteLinkCollection RemoteLinks { get; set; }

		IReadOnlyCollection<JiraAttachment> Attachments { get; }

		JiraIssueLinks IssueLinks { get; }


		/// <summary>
		/// Passing None removes the current parent.
		/// </summary>
		void SetNewParent(Option<IJiraIssue> parentIssueModel);
    }
}
