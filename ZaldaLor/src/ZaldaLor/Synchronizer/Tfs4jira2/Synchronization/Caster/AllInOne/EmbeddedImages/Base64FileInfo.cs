/*
 * Plain holder for file content, name and extension as public fields.
 */
namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages
{
	public class Base64FileInfo
	{
		public string Content;
		public string FileName;
		public string Extension;
	}
}
