namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model
{
	public static class SynchronizerConstants
	{
		/// <summary>
		/// Standard "u" format, a universal sortable date and time that always ends in Z.
		/// </summary>
		public const string InternalDateFormat = "u";

		/// <summary>
		/// Profile wizard steps (SyncProfile.ProfileWizardStep, 1-based as in WizardStep.Steps);
		/// sub-task types are mapped on the type mapping step.
		/// </summary>
		public enum WizardTabKey
		{
			Subtasks = 9
		}
	}
}
