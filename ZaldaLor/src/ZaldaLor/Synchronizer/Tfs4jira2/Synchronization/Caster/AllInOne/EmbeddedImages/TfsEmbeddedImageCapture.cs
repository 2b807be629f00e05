/*
 * Pairs an image URL found in TFS markdown with its connection type, which decides how
 * AttachmentRetriever reads the file name.
 */
using ZaldaLor.Synchronizer.Tfs4jira2.Services.Attachments;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages
{
	public class TfsEmbeddedImageCapture
	{
		public string Url { get; }
		public TfsConnectionType UrlType { get; }

		public TfsEmbeddedImageCapture(string url, TfsConnectionType urlType)
		{
			Url = url;
			UrlType = urlType;
		}
	}
}
