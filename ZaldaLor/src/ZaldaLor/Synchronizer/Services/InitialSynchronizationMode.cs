/*
 * Lists the initial synchronization modes, with explicit values from 0 to 3; Default is zero.
 */
namespace ZaldaLor.Synchronizer.Services
{
    public enum InitialSynchronizationMode
    {
        Default = 0,
        ResyncUpdate = 1,
        ResyncCreate = 2,
        ResyncDeleteCreate = 3
    }
}
