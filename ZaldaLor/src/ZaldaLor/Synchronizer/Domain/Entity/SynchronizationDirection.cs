namespace ZaldaLor.Synchronizer.Domain.Entity
{
    /// <summary>
    /// Unknown = 0 is the default value before a direction is set.
    /// </summary>
    public enum SynchronizationDirection
    {
        Unknown = 0,
        JiraToTfs = 1,
        TfsToJira = 2,
        None = Unknown,

        // Stored mapping directions (DatabaseSynchronizationDirection) with bit 4, "only on item creation".
        MapToJiraOnlyOnItemCreation = 5,
        MapToTfsOnlyOnItemCreation = 6,
        MapBothWaysOnlyOnItemCreation = 7
    }
}
