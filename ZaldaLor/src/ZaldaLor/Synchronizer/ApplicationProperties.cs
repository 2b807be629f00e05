/*
 * Holds the analytics endpoint, which the googleAnalyticsUrl app setting can override, the
 * tracking id, and the name of one setting key.
 */
namespace ZaldaLor.Synchronizer
{
    public static class ApplicationProperties
    {
        public static string GoogleAnalyticsUrl => System.Configuration.ConfigurationManager.AppSettings["googleAnalyticsUrl"] ?? "http://www.google-analytics.com/collect";
        public const string GoogleAnalyticsId = "UA-XXXXXXXX-X";

        public const string SkipSynchronizationWithoutFilters = "skipSynchronizationWithoutFilters";
    }
}
