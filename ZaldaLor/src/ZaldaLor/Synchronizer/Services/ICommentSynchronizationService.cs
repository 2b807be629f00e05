/*
 * Declares one asynchronous step that synchronizes comments between a Jira issue and a work item
 * within the project's SynchronizationContext and stops on cancellation. The alias keeps that type
 * from clashing with System.Threading's.
 */
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using System.Threading;
using System.Threading.Tasks;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Services
{
    public interface ICommentSynchronizationService
    {
        Task SynchronizeComments(IJiraIssue jiraIssue, IItem workItem, SynchronizationContext context, CancellationToken cancellationToken);
    }
}
