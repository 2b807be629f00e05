namespace ZaldaLor.Synchronizer.Domain.Entity
{
    /// <summary>
    /// SubtaskSyncDirection flags under the names TfsService uses.
    /// </summary>
    public static class SubtaskSynchronizationDirection
    {
        public const int TFStoJira = SubtaskSyncDirection.TfsToJira;
    }
}
