namespace ZaldaLor.Synchronizer.Services
{
    /// <summary>
    /// Flags of SyncProfile.SyncDirection, SubtaskSyncDirection, CommentSyncDirection and
    /// AttachmentMappingMode: 1 from TFS to Jira, 2 from Jira to TFS.
    /// </summary>
    public static class SyncDirection
    {
        public const int TfsToJira = 1;
        public const int JiraToTfs = 2;

        public const int FromTFS = TfsToJira;
        public const int FromJIRA = JiraToTfs;
    }
}
