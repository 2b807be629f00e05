/*
 * Contract for switching a single analytics flag on or off and reading it back.
 */
namespace ZaldaLor.Synchronizer.Services.Analytics
{
    public interface IAnalyticsConfigurationService
    {
        void UpdateAnalyticsConfigurationInDb(bool analyticsOn);
        bool IsAnalyticsOn();
    }
}
