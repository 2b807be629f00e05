/*
 * Immutable id and name pair identifying one attachment found on either side.
 */
namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.EmbeddedImages
{
	public class AttachmentMeta
	{
		public AttachmentMeta(long id, string name)
		{
			Id = id;
			Name = name;
		}

		public long Id { get; }
		public string Name { get; }
	}
}
