/*
 * Gives views link-type data from the TFS REST API with credentials fixed at construction. Both
 * methods fetch the full relation type list on each call and pass it to the base class. One result
 * is the subtask link types, the other is label triples for every valid work-item link type.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models.Links;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources.Links;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using ZaldaLor.Synchronizer.Models.Tfs;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources.Links
{
    public class TfsRestLinkTypesViewSource : TfsRestLinkTypesSource, ITfsLinkTypesViewSource
    {
        private readonly TfsCredentials tfsCredentials;
        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;

        public TfsRestLinkTypesViewSource(TfsCredentials tfsCredentials, ITfsRestConnectionFactory tfsRestConnectionFactory)
        {
            this.tfsCredentials = tfsCredentials ?? throw new ArgumentNullException(nameof(tfsCredentials));
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException(nameof(tfsRestConnectionFactory));
        }

        /// <summary>
        /// Blocks on the request with GetAwaiter().GetResult(), so a failure surfaces as the
        /// request's own exception.
        /// </summary>
        public override IEnumerable<ITfsWorkItemLinkType> GetLinkTypesForSubtasks(CancellationToken cancellationToken)
        {
            List<WorkItemRelationType> relationTypes = this.tfsRestConnectionFactory.Create(tfsCredentials)
                .GetClient<WorkItemTrackingHttpClient>()
                .GetRelationTypesAsync(null, cancellationToken)
                .ConfigureAwait(false)
                .GetAwaiter()
                .GetResult();
            
            return SearchLinkTypesForSubtasks(relationTypes);
        }

        public IEnumerable<TfsLinkTypeWithLabels> GetAvailableItemsLinkTypes(CancellationToken cancellationToken)
        {
            // .Result blocks as well, but a failure comes wrapped in an AggregateException, unlike
            // GetLinkTypesForSubtasks.
            List<WorkItemRelationType> relationTypes = this.tfsRestConnectionFactory.Create(tfsCredentials)
                                                                                    .GetClient<WorkItemTrackingHttpClient>()
                                                                                    .GetRelationTypesAsync(cancellationToken: cancellationToken).Result;

            return SearchAvailableItemsLinkTypes(relationTypes);
        }


    }
}
