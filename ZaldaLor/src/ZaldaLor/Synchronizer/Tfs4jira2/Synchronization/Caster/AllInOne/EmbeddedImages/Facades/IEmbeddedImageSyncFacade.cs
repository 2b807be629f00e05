/*
 * Declares how to sync embedded images in a field between a work item and a Jira issue, returning
 * the new field content. originValue may be None.
 */
using LanguageExt;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages.Facades
{
	public interface IEmbeddedImageSyncFacade
	{
		Task<string> SyncAsync(IItem workItem, IJiraIssue jiraIssue, SynchronizationContext context, string previousContentValue, Option<string> originValue);
    }
}
