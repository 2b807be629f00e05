/*
 * Declares realtime synchronization analytics: a start event built from the profile, a stop event
 * with the run's duration, and create and update events for issues and work items.
 */
using System;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Services.Analytics
{
    public interface IRealtimeSynchronizationAnalyticsService
    {
        void SendSynchronizationStartedEventWithVersionsData(SyncProfile syncProfile);

        void SendSynchronizationStoppedEvent(TimeSpan duration);

        void IssueCreatedEvent();

        void IssueUpdatedEvent();

        void WorkItemCreatedEvent();

        void WorkItemUpdatedEvent();
    }
}
