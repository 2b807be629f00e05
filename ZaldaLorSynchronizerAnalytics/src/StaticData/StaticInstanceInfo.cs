/*
 * Fixed product key and origin strings, public so code outside the library can read them.
 */
namespace ZaldaLor.Synchronizer.Analytics.StaticData
{
    public static class StaticInstanceInfo
    {
        public const string ProductKey = "com.zaldalor.tfs4jira.synchronizer";
        public const string Origin = "backend";
    }
}
