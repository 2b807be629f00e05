/*
 * Rewrites a Jira image URL in a field value to point at a TFS attachment already on the work
 * item. The attachment is found by exact name. If no attachment has that name, the value is
 * returned unchanged and nothing is uploaded.
 */
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Attachments;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using System;
using System.Linq;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments.Tfs;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages.Handlers
{
	public class JiraExistingEmbeddedImageHandler : IEmbeddedImageHandler
	{
		private readonly JiraToAzureUrlReplacer jiraToAzureUrlReplacer;

		public JiraExistingEmbeddedImageHandler(JiraToAzureUrlReplacer jiraToAzureUrlReplacer)
		{
			this.jiraToAzureUrlReplacer = jiraToAzureUrlReplacer ?? throw new ArgumentNullException(nameof(jiraToAzureUrlReplacer));
		}

		public async Task<string> HandleAsync(IItem workItem, IJiraIssue issue, string jiraUrl, string fileName, SynchronizationContext context, string currentValue)
		{
			// The name match is case-sensitive, and the first attachment with that name wins when
			// several share it.
			var tfsAttachment = workItem.AttachmentCollection.FirstOrDefault(x => x.Name == fileName);
			return tfsAttachment != null ? jiraToAzureUrlReplacer.ReplaceUrlRegardlessUrlFormat(currentValue, jiraUrl, tfsAttachment, fileName) : currentValue;
		}
	}
}
