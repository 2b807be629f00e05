/*
 * Immutable pair of version strings passed along with synchronization started, succeeded and
 * failed events.
 */
namespace ZaldaLor.Synchronizer.Analytics.Models
{
    public readonly struct ProfileAnalyticsInfo
    {
        public ProfileAnalyticsInfo(string jiraVersion, string azureVersion)
        {
            JiraVersion = jiraVersion;
            AzureVersion = azureVersion;
        }

        public string JiraVersion { get; }
        public string AzureVersion { get; }
    }
}
