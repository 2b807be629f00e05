namespace ZaldaLor.Synchronizer.Domain.Entity
{
    /// <summary>
    /// Values of SyncProfile.SubtaskSyncDirection (stored as int flags).
    /// </summary>
    public static class SubtaskSyncDirection
    {
        public const int TfsToJira = 1;
        public const int JiraToTfs = 2;
        public const int BiDirectional = TfsToJira | JiraToTfs;
        public const int Both = BiDirectional;
    }
}
