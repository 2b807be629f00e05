namespace ZaldaLor.Synchronizer.Mapping
{
    /// <summary>
    /// Flags of FieldMapping.MappingDirection (stored as int).
    /// </summary>
    public static class MappingDirection
    {
        public const int TFS_To_JIRA = 1;
        public const int Jira_To_TFS = 2;
    }
}
