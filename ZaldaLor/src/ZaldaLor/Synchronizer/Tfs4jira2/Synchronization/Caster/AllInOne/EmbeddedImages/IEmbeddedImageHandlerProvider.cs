/*
 * Declares how to select the embedded image handler from an attachment's metadata together with a
 * Platform, so the choice can depend on both.
 */
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages.Handlers;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages
{
	public interface IEmbeddedImageHandlerProvider
	{
		IEmbeddedImageHandler GetEmbeddedImageHandler(AttachmentMeta attachment, Platform platform);
	}
}
