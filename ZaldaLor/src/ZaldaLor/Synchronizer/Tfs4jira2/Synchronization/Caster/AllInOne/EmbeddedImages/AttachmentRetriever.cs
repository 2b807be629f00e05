/*
 * Parses embedded image URLs to find the matching attachment on the other side. A TFS image URL
 * yields an attachment of the Jira issue, and a Jira image URL yields an attachment of the TFS
 * work item. Both methods first derive a file name (or, for Jira content URLs, an attachment id)
 * and then match it exactly against the target's attachment list. The result carries the derived
 * name in every case, with a null attachment when nothing matched.
 */
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using System;
using System.Linq;
using System.Web;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Attachments;
using ZaldaLor.Synchronizer.Connectors.Jira.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments;
using System.Text.RegularExpressions;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages
{
	public class AttachmentRetriever : IAttachmentRetriever
	{
		public AttachmentRetrieveResult RetrieveJiraAttFromTfsEmbeddedUrl(IJiraIssue jiraIssue, TfsEmbeddedImageCapture capture)
		{
			// The URL is HTML-decoded first so that "&amp;" separators parse as query parameters.
			var httpUri = new Uri(HttpUtility.HtmlDecode(capture.Url));
			var queryString = HttpUtility.ParseQueryString(httpUri.Query);
			
			string fileName;
			switch (capture.UrlType)
			{
				case TfsConnectionType.Rest:
					// Example: a path ending in segment "abc" with fileName=img.png gives
					// "abc_img.png". When syncedByTfs4Jira is present, which is the marker
					// JiraToAzureUrlReplacer appends, just "img.png" is used.
					fileName = queryString["syncedByTfs4Jira"] == null ?
						httpUri.Segments.Last() + "_" + queryString["fileName"] : queryString["fileName"];
					break;
				case TfsConnectionType.Soap:
					fileName = queryString["fileName"];
					break;
				default:
					fileName = string.Empty;
					break;
			}

			// The match is exact and case-sensitive, and the first attachment with that name wins.
			JiraAttachment jiraAttachment = jiraIssue.Attachments.FirstOrDefault(x => x.Name == fileName);
			if (jiraAttachment == null)
			{
				return new AttachmentRetrieveResult(null, fileName);
			}

			return new AttachmentRetrieveResult(new AttachmentMeta(jiraAttachment.Id, jiraAttachment.Name), fileName);
		}

		public AttachmentRetrieveResult RetrieveTfsAttFromJiraEmbeddedUrl(IJiraIssue jiraIssue, IItem workItem, string url)
		{
			
			string fileName;
			var urlDecoded = HttpUtility.UrlDecode(url);
			Match capture = Regex.Match(urlDecoded, @"(\/secure\/attachment\/[\d]+\/[\d]+_)([^""]+)");
			Match capture2 = Regex.Match(urlDecoded, @"(\/rest\/api\/\d\/attachment\/content\/.+?)|(http.*?\/attachment\/content\/.+?)");

			// Content-style URLs end in an attachment id, so the name is read from the issue's
			// attachment list. If no attachment has that id, no attachment is returned.
			if (!capture.Success && capture2.Success)
			{
				string fileId = url.Split('/').Last();
				var jiraAttachment = jiraIssue.Attachments.FirstOrDefault(attachment => attachment.Id.ToString() == fileId);
				if (jiraAttachment == null)
				{
					return new AttachmentRetrieveResult(null, fileId);
				}
				fileName = jiraAttachment.Name;
			}
			else
			{
				// Example: decoded "/secure/attachment/10/10_my pic.png" gives group 2 "my
				// pic.png". A URL matching neither pattern falls back to its last raw, still
				// encoded path segment.
				fileName = capture.Success ? capture.Groups[2].Value : url.Split('/').Last();
			}

			var foundAttachment = workItem.AttachmentCollection.FirstOrDefault(x => x.Name == fileName);
			if (foundAttachment == null)
			{
				return new AttachmentRetrieveResult(null, fileName);
			}

			return new AttachmentRetrieveResult(new AttachmentMeta(foundAttachment.Id, foundAttachment.Name), fileName);
		}
	}
}
