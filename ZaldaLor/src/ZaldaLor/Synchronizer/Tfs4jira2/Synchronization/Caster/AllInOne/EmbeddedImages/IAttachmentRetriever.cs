/*
 * Declares how to resolve embedded image URLs to attachments in both directions: a captured TFS
 * URL to a Jira attachment, and a Jira URL to a TFS one.
 */
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages
{
	public interface IAttachmentRetriever
	{
		AttachmentRetrieveResult RetrieveJiraAttFromTfsEmbeddedUrl(
			IJiraIssue jiraIssue,
			TfsEmbeddedImageCapture url);

		AttachmentRetrieveResult RetrieveTfsAttFromJiraEmbeddedUrl(
			IJiraIssue jiraIssue,
			IItem workItem,
			string url);
	}
}
