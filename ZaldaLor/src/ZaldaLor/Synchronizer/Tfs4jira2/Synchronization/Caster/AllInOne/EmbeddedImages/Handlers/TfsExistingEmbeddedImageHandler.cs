/*
 * When the Jira issue already has an attachment named fileName, every occurrence of the TFS URL is
 * replaced with that attachment's name; otherwise the text is returned unchanged. The method has
 * no await, so it completes synchronously.
 */
using System.Linq;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Jira.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages.Handlers
{
    public class TfsExistingEmbeddedImageHandler : IEmbeddedImageHandler
    {
        public async Task<string> HandleAsync(IItem wi, IJiraIssue issue, string tfsUrl, string fileName, SynchronizationContext context, string currentValue)
        {

            var jiraAttachment = issue
                .Attachments
                .FirstOrDefault(x => x.Name == fileName);

            return jiraAttachment != null
                ? currentValue.Replace(tfsUrl, jiraAttachment.Name)
                : currentValue;
        }
    }
}
