/*
 * Holds the Jira resolution field key as a compile-time constant, so it is spelled in one place.
 */
namespace ZaldaLor.Synchronizer.Connectors.Jira
{
    public static class JiraValuesFieldsNames
    {
        public const string RESOLUTION = "resolution";
    }
}
