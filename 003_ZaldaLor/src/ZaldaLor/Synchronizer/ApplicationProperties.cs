namespace ZaldaLor.Synchronizer
{
    public static class ApplicationProperties
    {
        /// <summary>
        /// GoogleAnalyticsClient uses the same URL as a literal, so a change here does not reach
        /// it.
        /// </summary>
        public const string GoogleAnalyticsUrl = "http://www.google-analytics.com/collect";
        public const string GoogleAnalyticsId = "UA-XXXXXXXX-X";

        public const string SkipSynchronizationWithoutFilters = "skipSynchronizationWithoutFilters";
    }
}
