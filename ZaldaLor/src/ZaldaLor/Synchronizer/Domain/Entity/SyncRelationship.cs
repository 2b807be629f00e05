namespace ZaldaLor.Synchronizer.Domain.Entity
{
    /// <summary>
    /// Values of SyncProfile.CommentSyncDirection (stored as int flags); 0 turns comment
    /// synchronization off.
    /// </summary>
    public static class SyncRelationship
    {
        public const int Disabled = 0;
    }
}
