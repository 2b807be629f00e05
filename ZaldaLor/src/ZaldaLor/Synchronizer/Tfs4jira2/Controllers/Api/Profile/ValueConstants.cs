namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile
{
    /// <summary>
    /// Stored default values that stand for an action instead of a literal value.
    /// </summary>
    public static class ValueConstants
    {
        public const string RAISE_ERROR_VALUE = "-error-";
        public const string EMPTY_VALUE = "-empty-";
        public const string SKIP_VALUE = "-skip-";
    }
}
