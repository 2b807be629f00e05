/*
 * Lists initial synchronization states with explicit numbers. The running states are 2 and 1, in
 * that declaration order, and the stopped states are 8 to 12.
 */
namespace ZaldaLor.Synchronizer.Services
{
    public enum InitialSynchronizationStatus
    {
        NeverStarted = 0,
        RunningRemovePhase = 2,
        RunningCreatePhase = 1,
        StoppedDone = 8,
        StoppedManual = 9,
        StoppedErrorsLimit = 10,
        StoppedEvaluationLimit = 11,
        StoppedLicenseInvalid = 12
    }
}
