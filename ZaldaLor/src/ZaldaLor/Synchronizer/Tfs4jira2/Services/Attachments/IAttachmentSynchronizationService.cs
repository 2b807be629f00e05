using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Tfs;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments
{
    /// <summary>
    /// Copies attachments between both sides of a pair.
    /// </summary>
    public interface IAttachmentSynchronizationService
    {
    /// <summary>
    /// Uploads attachment to Jira and if succeeds replaces links to attachments in description and comments
    /// </summary>
        Task SynchronizeAttachmentsToJira(IJiraIssue issueModel, IItem workItem, 
      SynchronizationContext context, 
      CancellationToken cancellationToken);

    /// <summary>
    /// Uploads attachment to Tfs and if succeeds replaces links to attachments in description and comments
    /// </summary>
        Task SynchronizeAttachmentsToTfs(IJiraIssue issueModel, IItem workItem, 
      SynchronizationContext context, 
      long attachmentSizeLimit,
      CancellationToken cancellationToken);
    }

    /// <summary>
    /// Tells which side an attachment comes from.
    /// </summary>
    public enum Platform
    {
        Tfs,
        Jira
    }

    /// <summary>
    /// Tells how the server is reached.
    /// </summary>
    public enum TfsConnectionType
    {
        Rest,
        Soap
    }
}
