namespace ZaldaLor.Synchronizer.Domain.Entity
{
    /// <summary>
    /// Stored direction of a mapping: bit 1 to Jira, bit 2 to TFS. Bit 4 (only on item creation)
    /// is added on top, see SynchronizationDirection.
    /// </summary>
    public enum DatabaseSynchronizationDirection
    {
        DoNotMap = 0,
        MapToJiraOnly = 1,
        MapToTfsOnly = 2,
        MapBothWaysBasedOnLastModified = 3
    }
}
