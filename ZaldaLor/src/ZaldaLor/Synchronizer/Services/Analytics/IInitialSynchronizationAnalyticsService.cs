/*
 * Declares one event-sending method for each outcome of an initial synchronization run, and every
 * method is tagged with a SynchronizationDirection. The five end-of-run outcomes share one
 * signature: elapsed duration, direction and an issue count. The start event carries only a
 * direction, and the error event carries the exception in place of any counts.
 */
using ZaldaLor.Synchronizer.Domain.Entity;
using System;

namespace ZaldaLor.Synchronizer.Services.Analytics
{
    public interface IInitialSynchronizationAnalyticsService
    {
        void SendSynchronizationStartedEvent(SynchronizationDirection direction);
        void SendSynchronizationStoppedEvent(TimeSpan duration, SynchronizationDirection direction, int numOfIssues);
        void SendSynchronizationInvalidLicenseEvent(TimeSpan duration, SynchronizationDirection direction, int numOfIssues);
        void SendSynchronizationLimitReachedEvent(TimeSpan duration, SynchronizationDirection direction, int numOfIssues);
        void SendSynchronizationSuccessEvent(TimeSpan duration, SynchronizationDirection direction, int numOfIssues);
        void SendSynchronizationEvaluationLicenseLimitEvent(TimeSpan duration, SynchronizationDirection direction, int numOfIssues);
        void SendSynchronizationErrorEvent(Exception exception, SynchronizationDirection direction);
    }
}
