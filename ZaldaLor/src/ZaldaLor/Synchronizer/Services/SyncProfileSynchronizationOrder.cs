/*
 * Ordering choices for profiles. Default is zero, so an unset value means Default.
 */
namespace ZaldaLor.Synchronizer.Services
{
    public enum SyncProfileSynchronizationOrder
    {
        Default = 0,
        AlphabeticallyByName = 1
    }
}
