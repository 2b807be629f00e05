/*
 * Gives the synchronizer link-type data from the TFS REST API using credentials fixed at
 * construction. Each public method fetches the full relation type list anew, with a blocking call
 * on a fresh connection. The base class then filters that list: to paired subtask link types in
 * one case, and in the other to the work-item link whose reference name matches, to read its
 * topology.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using LanguageExt;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models.Links;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources.Links;
using ZaldaLor.Synchronizer.Models.Tfs;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources.Links
{
    public class TfsRestLinkTypesSynchronizationSource : TfsRestLinkTypesSource, ITfsLinkTypesSynchronizationSource
    {
        private readonly TfsCredentials tfsCredentials;
        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;

        public TfsRestLinkTypesSynchronizationSource(TfsCredentials tfsCredentials, ITfsRestConnectionFactory tfsRestConnectionFactory)
        {
            this.tfsCredentials = tfsCredentials ?? throw new ArgumentNullException(nameof(tfsCredentials));
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException(nameof(tfsRestConnectionFactory));
        }

        public override IEnumerable<ITfsWorkItemLinkType> GetLinkTypesForSubtasks(CancellationToken cancellationToken)
        {
            // The whole relation type list is fetched on every call; no result is kept between
            // calls.
            List<WorkItemRelationType> relationTypes = this.tfsRestConnectionFactory.Create(tfsCredentials)
                .GetClient<WorkItemTrackingHttpClient>()
                .GetRelationTypesAsync(null, cancellationToken)
                .ConfigureAwait(false)
                .GetAwaiter()
                .GetResult();
            return SearchLinkTypesForSubtasks(relationTypes);
        }

        /// <summary>
        /// Reports whether the named work-item link type has network topology, and throws
        /// ArgumentException when no such type exists.
        /// </summary>
        public bool DoesLinkTypeHasNetworkTopology(string referenceName, CancellationToken cancellationToken)
        {
            List<WorkItemRelationType> relationTypes = this.tfsRestConnectionFactory.Create(tfsCredentials)
                                                                            .GetClient<WorkItemTrackingHttpClient>()
                                                                            .GetRelationTypesAsync(null, cancellationToken)
                                                                            .ConfigureAwait(false)
                                                                            .GetAwaiter()
                                                                            .GetResult();

            // The reference name is matched without regard to case, and Find returns the first
            // match. A link type listed with both its forward and reverse entries shares one
            // reference name, so the earlier entry decides the answer.
            Option<TfsWorkItemRelationType> maybeLinkType = SearchForWorkItemLinkTypes(relationTypes).Find(relationType => relationType.ReferenceName.Equals(referenceName, StringComparison.OrdinalIgnoreCase));
            
            // The None branch throws inside the lambda, so Match never returns a value for a
            // missing name.
            return maybeLinkType.Match(
                Some: types => types.HasNetworkTopology,
                None: () => throw new ArgumentException($"{referenceName} was not found among work item links type."));
        }
    }
}
