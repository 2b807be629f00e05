/*
 * One synchronization step that hands a Jira issue and TFS work item pair, with the context and
 * cancellation token, to the comment service. It returns the same pair once the service finishes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization
{
    public class CommentsSynchronization : ISynchronization
    {
        private readonly ICommentSynchronizationService commentSynchronizationService;

        /// <summary>
        /// No null check is made, so a null service surfaces only as a NullReferenceException when
        /// Synchronize runs.
        /// </summary>
        public CommentsSynchronization(ICommentSynchronizationService commentSynchronizationService)
        {
            this.commentSynchronizationService = commentSynchronizationService;
        }

        public async Task<Tuple<IJiraIssue, IItem>> Synchronize(Tuple<IJiraIssue, IItem> pairToSynchronize, SynchronizationDirection synchronizationDirection, SynchronizationContext context, CancellationToken cancellationToken)
        {
            // ConfigureAwait(false) lets the rest of the method resume on any thread instead of a
            // captured context.
            await commentSynchronizationService.SynchronizeComments(pairToSynchronize.Item1, pairToSynchronize.Item2, context, cancellationToken).ConfigureAwait(false);
            // The incoming tuple instance itself is returned.
            return pairToSynchronize;
        }
    }
}
