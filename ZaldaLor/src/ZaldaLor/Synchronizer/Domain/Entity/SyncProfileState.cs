/*
 * Running equals Enabled, both 2, so the two cannot be told apart, and Draft, at 0, is the
 * default.
 */
namespace ZaldaLor.Synchronizer.Domain.Entity
{
    public enum SyncProfileState
    {
        Draft = 0,
        Disabled = 1,
        Enabled = 2,
        Running = Enabled
    }
}
