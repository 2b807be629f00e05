/*
 * Lookup result holding the matched attachment, or null when none matched, plus the file name
 * parsed from the embedded URL.
 */
namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages
{
	public class AttachmentRetrieveResult
	{
		public AttachmentRetrieveResult(AttachmentMeta attachment, string originalAttachmentName)
		{
			Attachment = attachment;
			OriginalAttachmentName = originalAttachmentName;
		}

		public AttachmentMeta Attachment { get; }
		/// <summary>
		/// This value is not encoded.
		/// </summary>
		public string OriginalAttachmentName { get; }
	}
}
