/*
 * Exposes a settable switch recording whether analytics is turned on.
 */
namespace ZaldaLor.Synchronizer.Services
{
    public interface IAnalyticsOnSource
    {
        bool IsAnalyticsOn { get; set; }
    }
}
