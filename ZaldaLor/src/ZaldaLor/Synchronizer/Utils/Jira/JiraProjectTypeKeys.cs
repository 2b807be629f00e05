namespace ZaldaLor.Synchronizer.Utils.Jira
{
    /// <summary>
    /// The project type a profile holds before it has been read from Jira.
    /// </summary>
    public static class JiraProjectTypeKeys
    {
        public const JiraProjectType unknown = JiraProjectType.Unknown;
    }
}
