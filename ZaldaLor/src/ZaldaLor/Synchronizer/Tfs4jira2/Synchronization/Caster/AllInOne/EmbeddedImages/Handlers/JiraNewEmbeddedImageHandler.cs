/*
 * Copies a Jira image that has no TFS counterpart yet. It downloads the Jira attachment, uploads
 * it to the work item, records the Jira-to-TFS attachment id pair and finally rewrites the image
 * URL in the field value. The order matters: the new TFS attachment can only be found by name on
 * the work item after the upload, and its id is needed for both the pairing and the rewritten URL.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using JetBrains.Annotations;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Services.ElementPairing;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments.Tfs;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages.Handlers
{
	public class JiraNewEmbeddedImageHandler : IEmbeddedImageHandler
	{
		private readonly IAttachmentDownloader attachmentDownloader;
		private readonly ITfsAttachmentUploader tfsAttachmentUploader;
		private readonly IPairingService<Connectors.Generic.Models.Attachments.AttachmentPair, long, long> attachmentPairingService;
		private readonly JiraToAzureUrlReplacer jiraToAzureUrlReplacer;

		public JiraNewEmbeddedImageHandler(IAttachmentDownloader attachmentDownloader, ITfsAttachmentUploader tfsAttachmentUploader, IPairingService<Connectors.Generic.Models.Attachments.AttachmentPair, long, long> attachmentPairingService, JiraToAzureUrlReplacer jiraToAzureUrlReplacer)
		{
			this.attachmentDownloader = attachmentDownloader
			                            ?? throw new ArgumentNullException(nameof(attachmentDownloader));
			this.tfsAttachmentUploader = tfsAttachmentUploader
			                             ?? throw new ArgumentNullException(nameof(tfsAttachmentUploader));
			     
			this.attachmentPairingService = attachmentPairingService
			                                ?? throw new ArgumentNullException(nameof(attachmentPairingService));
			this.jiraToAzureUrlReplacer = jiraToAzureUrlReplacer ?? throw new ArgumentNullException(nameof(jiraToAzureUrlReplacer));
		}

		public async Task<string> HandleAsync(IItem workItem, IJiraIssue issue, string jiraUrl, string urlEncodedFileName, SynchronizationContext context, string currentValue)
		{
			// The decoded name is used for the download, for finding the new TFS attachment and
			// for finding the Jira attachment, so all three lookups rely on the unencoded name.
			string fileName = HttpUtility.UrlDecode(urlEncodedFileName);

			string attachmentUrl;
			// An absolute URL on the profile's Jira server is used as is. Anything else, such as a
			// relative "/secure/attachment/..." path, gets the profile's Jira base URL prefixed.
			if (jiraUrl.Contains(context.SynchronizationProfile.JiraUrl)
			    && IsOnJiraServer(jiraUrl, context.SynchronizationProfile.JiraUrl))
			{
				attachmentUrl = jiraUrl;
			}
			else
			{
				attachmentUrl = context.SynchronizationProfile.JiraUrl + jiraUrl;
			}

			string filePath = attachmentDownloader.SaveTfsAttachmentContents(attachmentUrl, fileName, context.SynchronizationProfile, Platform.Jira);
			tfsAttachmentUploader.PostAttachmentToTfs(workItem, filePath, context, CancellationToken.None, true);
			
			// First throws if the upload did not add an attachment with exactly this name.
			var newlyCreatedAttachment = workItem.AttachmentCollection.First(x => x.Name == fileName);
			var pairings = (await attachmentPairingService.GetPairing(issue.Key, context.SynchronizationProfile, CancellationToken.None).ConfigureAwait(false)).ToList();

			// The whole pairing list is reloaded, extended and saved back. The Jira id comes from
			// the issue attachment with the same name, and First throws if there is none.
			pairings.Add(new Connectors.Generic.Models.Attachments.AttachmentPair(issue.Attachments.First(x => x.Name == fileName).Id, newlyCreatedAttachment.Id));
			await attachmentPairingService.SavePairing(issue.Key, pairings, context.SynchronizationProfile, CancellationToken.None).ConfigureAwait(false);
			
			return jiraToAzureUrlReplacer.ReplaceUrlRegardlessUrlFormat(currentValue, jiraUrl, newlyCreatedAttachment, fileName);
		}

		private static bool IsOnJiraServer(string url, string jiraBaseUrl)
		{
			if (!Uri.TryCreate(url, UriKind.Absolute, out Uri target)
			    || !Uri.TryCreate(jiraBaseUrl, UriKind.Absolute, out Uri baseUri))
			{
				return false;
			}

			// Compares only scheme, host and port, ignoring case, so paths and queries do not
			// matter. A URL that is not absolute has already returned false above.
			return Uri.Compare(target, baseUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
		}
	}
}
