/*
 * Exposes one connected system through six sources (items, projects, users, attachments, sprints,
 * work item types) and one item sink, and is disposable as a whole.
 */
using System;
using ZaldaLor.Synchronizer.Connectors.Generic.Sinks;
using ZaldaLor.Synchronizer.Connectors.Generic.Sources;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources.Users;
using ZaldaLor.Synchronizer.Exceptions;

namespace ZaldaLor.Synchronizer.Connectors.Generic
{
    public interface IConnector : IDisposable
    {
        IItemsSource GetItemsSource();
        IProjectsSource GetProjectsSource();
        IItemsSink GetItemsSink();
        ITfsUsersSynchronizationSource GetUsersSource();
        IAttachmentSource GetAttachmentSource();
        ISprintSource GetSprintSource();
        IWorkItemTypesSource GetWorkItemTypesSource();
    }
}
