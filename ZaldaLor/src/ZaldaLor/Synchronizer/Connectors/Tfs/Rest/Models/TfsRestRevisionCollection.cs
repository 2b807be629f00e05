/*
 * Loads every revision of one work item through the TFS REST client in pages of 200 and serves
 * them as an IRevision enumeration. Fetch must complete before enumeration; until then both
 * enumerators throw FetchWasNotInvokedException. Fetch opens a connection from the factory with
 * the stored credentials and drains the page stream from GetRevisionPages. It then flattens the
 * pages into the revisions list, replacing any earlier result.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Fetching;
using System.Threading.Tasks;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models
{
    public class TfsRestRevisionCollection : IFetchableRevisionCollection
    {
        private const int REVISION_PAGE_SIZE = 200;

        private readonly int workItemId;
        private readonly TfsCredentials tfsCredentials;
        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;

        /// <summary>
        /// Stays null until Fetch finishes; the enumerators check it for null to detect a missing
        /// fetch.
        /// </summary>
        private List<TfsRestRevision> revisions;

        public TfsRestRevisionCollection(
            int workItemId,
            TfsCredentials tfsCredentials,
            ITfsRestConnectionFactory tfsRestConnectionFactory)
        {
            this.workItemId = workItemId;
            this.tfsCredentials = tfsCredentials ?? throw new System.ArgumentNullException(nameof(tfsCredentials));
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new System.ArgumentNullException(nameof(tfsRestConnectionFactory));
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            if (revisions == null)
            {
                throw new FetchWasNotInvokedException(nameof(TfsRestRevisionCollection));
            }

            return GetEnumerator();
        }

        public IEnumerator<IRevision> GetEnumerator()
        {
            if (revisions == null)
            {
                throw new FetchWasNotInvokedException(nameof(TfsRestRevisionCollection));
            }

            return revisions.GetEnumerator();
        }

        public async Task Fetch(CancellationToken cancellationToken)
        {
            var workItemHttpClient = tfsRestConnectionFactory.Create(tfsCredentials).GetClient<WorkItemTrackingHttpClient>();

            // All pages are gathered before revisions is assigned, so a cancelled or failed
            // request leaves the previous value untouched.
            var asyncRevisionPages = await GetRevisionPages(workItemHttpClient, cancellationToken)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            revisions = asyncRevisionPages
                .SelectMany(revision => revision)
                .ToList();
        }

        internal async IAsyncEnumerable<TfsRestRevision[]> GetRevisionPages(
            WorkItemTrackingHttpClientBase workItemHttpClient,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var page = 0;
            int retrievedRevisions;
            do
            {
                // Skip is page * 200, so page 0 asks for revisions 0-199, page 1 for 200-399, and
                // so on.
                var revisionPage = await workItemHttpClient.GetRevisionsAsync(workItemId, REVISION_PAGE_SIZE, page * REVISION_PAGE_SIZE,
                    cancellationToken: cancellationToken).ConfigureAwait(false);
                // A short page ends the loop. With 450 revisions the pages hold 200, 200 and 50,
                // and the loop stops after the third. With exactly 400, an empty third page is
                // requested and yielded before the loop stops.
                retrievedRevisions = revisionPage.Count;
                page++;
                // Each returned revision becomes a TfsRestRevision holding the work item id and
                // its field values at that revision.
                yield return revisionPage.Select((WorkItem workItem) => new TfsRestRevision(workItem.Id, workItem.Fields)).ToArray();
            }
            while (REVISION_PAGE_SIZE == retrievedRevisions);
        }
    }
}
