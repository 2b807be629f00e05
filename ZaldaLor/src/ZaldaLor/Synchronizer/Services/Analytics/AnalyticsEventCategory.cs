/*
 * Holds the category strings that the analytics services pass as the first argument to SendEvent.
 */
namespace ZaldaLor.Synchronizer.Services.Analytics
{
    public class AnalyticsEventCategory
    {
        public const string Synchronisation = "synchronization";
        public const string SynchronisationError = "synchronization error";
        public const string ProfileConfiguration = "profile configuration";
        public const string AzureErrors = "azure errors";
        public const string SUPPORT = "support";
    }
}
