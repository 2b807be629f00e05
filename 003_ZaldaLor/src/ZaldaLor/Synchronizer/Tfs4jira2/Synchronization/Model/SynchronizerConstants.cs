namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model
{
	public static class SynchronizerConstants
	{
		/// <summary>
		/// Standard "u" format, a universal sortable date and time that always ends in Z.
		/// </summary>
		public const string InternalDateFormat = "u";
	}
}
