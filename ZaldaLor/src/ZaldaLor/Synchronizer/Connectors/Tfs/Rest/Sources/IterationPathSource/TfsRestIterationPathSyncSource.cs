/*
 * Looks up a project's classification tree over the work item tracking REST client and turns it
 * into allowed path values for a field. The field name picks the tree structure group, the tree is
 * fetched to a fixed depth, and the base class converts the root node. A new connection is made
 * from the profile's credentials on every call.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources.IterationPathSource
{
    public class TfsRestIterationPathSyncSource : TfsRestIterationPathSource
    {
        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;

        public TfsRestIterationPathSyncSource(ITfsRestConnectionFactory tfsRestConnectionFactory)
        {
            // A null factory is rejected here, so later calls never dereference a missing factory.
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException(nameof(tfsRestConnectionFactory));
        }

        public override IEnumerable<ValueWithLabel> GetTreePathFieldAllowedValues(string projectId, string fieldName, SynchronizationProfile synchronizationProfile, CancellationToken cancellationToken)
        {
            TreeStructureGroup type = GetTreeStructureGroupeType(fieldName);
            // GetAwaiter().GetResult() blocks until the request finishes and rethrows the
            // request's own exception rather than an AggregateException.
            WorkItemClassificationNode rootNode =  
                this.tfsRestConnectionFactory.Create(synchronizationProfile.TfsCredentials)
                                             .GetClient<WorkItemTrackingHttpClient>()
                                             .GetClassificationNodeAsync(projectId, type, depth: DEPTH_OF_ITERATION_CHILDREN, cancellationToken: cancellationToken) 
                                             .ConfigureAwait(false)
                                             .GetAwaiter()
                                             .GetResult();
            return GetTreePathFieldAllowedValues(rootNode);
        }
    }
}
