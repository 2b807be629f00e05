/*
 * Declares one parameterless operation that reports its outcome as a bool.
 */
namespace ZaldaLor.Synchronizer.Services.Analytics
{
    public interface IAnalyticsDbAndWebConfigSynchronizer
    {
        bool UpdateDbWithWebConfigValue();
    }
}
