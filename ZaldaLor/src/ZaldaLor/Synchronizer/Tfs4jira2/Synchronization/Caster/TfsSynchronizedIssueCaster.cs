/*
 * Links TFS work items to Jira issue keys. The key is read either from a configured work item
 * field or from marker comments in the work item's history, and this class also builds the text of
 * such a marker comment. GetJiraIssueKeyFromWorkItem picks the source from the profile's
 * UseTfsHistory flag. For history, each comment is stripped of HTML tags and matched against
 * prefixRegex, scanning from the end of the collection, so the last marker wins. The special NONE
 * value reads back as no key.
 */
using System.Collections.Generic;
using System.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Comments;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Helpers;
using log4net;
using System.Text.RegularExpressions;
using LanguageExt;
using ZaldaLor.Synchronizer.Domain;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster
{
	public class TfsSynchronizedIssueCaster
	{
		public const string TfsHistoryPrefix = "##TFS4JIRA_";
		public const string TfsHistoryNoIssueKeySpecialValue = "NONE";

		/// <summary>
		/// Captures the run of non-space characters between the prefix and the first following "
		/// -". For "##TFS4JIRA_ABC-1 - text", group 1 is "ABC-1", and for the no-key marker it is
		/// "NONE".
		/// </summary>
		private readonly Regex prefixRegex = new Regex(TfsHistoryPrefix + "([^\\s]+) -");
		private static readonly ILog Log = LogManager.GetLogger(typeof(TfsSynchronizedIssueCaster));

		public virtual Option<string> GetIssueKeyFromWorkItem(IItem workItem, SynchronizationProfile synchronizationProfile)
        {
			var syncProfile = synchronizationProfile.YesIKnowItsWrongButPleaseGiveMeSyncProfileThisOneTime();
			return GetJiraIssueKeyFromWorkItem(workItem, syncProfile);
        }

		public virtual Option<string> GetJiraIssueKeyFromWorkItem(IItem workItem, SyncProfile syncProfile)
		{
			// The profile flag alone decides the source, and no fallback from one source to the
			// other is tried.
			if (!syncProfile.UseTfsHistory)
			{
				return GetJiraIssueFromCustomField(workItem, syncProfile);
			}
		   
			return GetJiraIssueKeyFromHistory(workItem.CommentCollection);
		}

		private Option<string> GetJiraIssueFromCustomField(IItem workItem, SyncProfile syncProfile)
		{
			Log.Debug($"Getting Jira issue key from TFS work item's #{workItem.Id} custom field \"{syncProfile.TfsJiraCustomFieldName}\"");
			// In field mode the field must exist on the work item. A missing field throws, while a
			// present but blank or whitespace value yields None.
			if (!workItem.Fields.Contains(syncProfile.TfsJiraCustomFieldName))
			{
				throw new MissingCustomFieldException(workItem.Id, syncProfile.TfsJiraCustomFieldName);
			}
			var issueKeyUri = workItem.Fields[syncProfile.TfsJiraCustomFieldName].ToString();
			if (string.IsNullOrWhiteSpace(issueKeyUri))
			{
				Log.Debug($"Jira issue key not found in TFS work item #{workItem.Id}");
				return Option<string>.None;
			}

			Log.Debug($"Jira issue key found: \"{issueKeyUri}\" in TFS work item #{workItem.Id}");
			return issueKeyUri;
		}

		/// <summary>
		/// Produces the marker that GetJiraIssueKeyFromHistory reads back: the prefix, then the key
		/// wrapped in a link to JiraUrl + "/browse/" + key, then " - " and fixed text. A null or
		/// empty key gives "##TFS4JIRA_NONE - ...", which later reads as an explicit absence of a
		/// key.
		/// </summary>
		public string CreateCommentTextContainingIssueKey(string issueKey, SyncProfile syncProfile)
		{
			var historyCommentText = "this is special comment added by TFS4JIRA Synchronizer";
			if (!string.IsNullOrEmpty(issueKey))
			{
				return TfsHistoryPrefix + "<a href=\"" + syncProfile.JiraUrl + "/browse/" + issueKey + "\">" +
				       issueKey + "</a> - " + historyCommentText;
			}

			return TfsHistoryPrefix + TfsHistoryNoIssueKeySpecialValue + " - " + historyCommentText;
		}

		public Option<string> GetJiraIssueKeyFromHistory(IEnumerable<Comment> workItemComments)
		{
			// Reverse makes the last comment in the collection the first one checked. The first
			// comment carrying a marker ends the scan, so a later NONE marker hides an earlier
			// key. No marker at all, or no comments, gives None.
			foreach (var fieldValue in  workItemComments.Select(comment => comment.Text.StripHtmlTags()).Reverse())
			{
				var issueKey = GetIssueKeyFromHistoryFieldValue(fieldValue);
				if (!string.IsNullOrEmpty(issueKey))
				{
					return issueKey.Equals(TfsHistoryNoIssueKeySpecialValue) ? Option<string>.None : issueKey;
				}
			}

			return Option<string>.None;
		}

		/// <summary>
		/// Folds the Option into a string, with "" standing for no marker so the caller can test
		/// IsNullOrEmpty; NONE is passed through unchanged for the caller to interpret.
		/// </summary>
		private string GetIssueKeyFromHistoryFieldValue(string fieldValue)
		{
			var issueKeyOption = ExtractIssueKeyFromComment(fieldValue);
			return issueKeyOption.Match(issueKey =>
			{
				if (issueKey.Equals(TfsHistoryNoIssueKeySpecialValue))
				{
					Log.Debug("Found TfsHistoryPrefix and empty Jira issue key placeholder");
					return TfsHistoryNoIssueKeySpecialValue;
				}

				Log.Debug($"Found TfsHistoryPrefix and Jira issue {issueKey}");
				return issueKey;
			}, () => "");
		}

		private Option<string> ExtractIssueKeyFromComment(string fieldValue)
		{
			var normalizedFieldValue = fieldValue.StripHtmlTags();
			var match = prefixRegex.Match(normalizedFieldValue);
			// Text without the prefix, a key and " -" in that order counts as carrying no marker.
			if (!match.Success || match.Groups.Count != 2)
			{
				return Option<string>.None;
			}

			return match.Groups[1].Value;
		}
    }
}
