/*
 * Declares how to handle one embedded image, identified by its old URL and file name, within a
 * field's current value, asynchronously returning a string.
 */
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages.Handlers
{
	public interface IEmbeddedImageHandler
	{
		Task<string> HandleAsync(IItem wi, IJiraIssue issue, string oldUrl, string fileName, SynchronizationContext context, string currentValue);
	}
}
