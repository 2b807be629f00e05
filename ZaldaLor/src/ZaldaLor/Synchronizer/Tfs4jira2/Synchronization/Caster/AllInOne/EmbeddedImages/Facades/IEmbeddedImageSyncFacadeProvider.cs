/*
 * Declares how to choose the embedded-image sync facade that matches a given Platform value.
 */
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages.Facades
{
	public interface IEmbeddedImageSyncFacadeProvider
	{
		IEmbeddedImageSyncFacade GetEmbeddedImageSyncFacade(Platform platform);
    }
}
