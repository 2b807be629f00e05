/*
 * Serves allowed path values for a field from a project's classification tree, fetched through the
 * work item tracking REST client. The field name decides the tree structure group, a private
 * helper fetches the root node to the base class's fixed depth, and the base class flattens that
 * node into values. Nothing is cached, so each call opens a connection and makes a request.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources.IterationPathSource
{
    public class TfsRestIterationPathViewSource : TfsRestIterationPathSource
    {
        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;

        public TfsRestIterationPathViewSource(ITfsRestConnectionFactory tfsRestConnectionFactory)
        {
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException(nameof(tfsRestConnectionFactory));
        }

        public override IEnumerable<ValueWithLabel> GetTreePathFieldAllowedValues(string projectId, string fieldName, SynchronizationProfile synchronizationProfile, CancellationToken cancellationToken)
        {
            TreeStructureGroup type = GetTreeStructureGroupeType(fieldName);
            // Credentials come from the profile passed with each call, so the same instance can
            // serve different profiles.
            WorkItemClassificationNode rootNode = GetRootNode(projectId, type, synchronizationProfile.TfsCredentials, cancellationToken); 
            
            return GetTreePathFieldAllowedValues(rootNode);
        }

        /// <summary>
        /// Blocks the caller until the classification node request returns; cancellation through
        /// the token surfaces as an exception from GetResult.
        /// </summary>
        private WorkItemClassificationNode GetRootNode(string projectId, TreeStructureGroup type, TfsCredentials tfsCredentials, CancellationToken cancellationToken)
        {
            return this.tfsRestConnectionFactory.Create(tfsCredentials)
                                                .GetClient<WorkItemTrackingHttpClient>()
                                                .GetClassificationNodeAsync(projectId, type, depth: DEPTH_OF_ITERATION_CHILDREN, cancellationToken: cancellationToken) 
                                                .ConfigureAwait(false)
                                                .GetAwaiter()
                                                .GetResult();
        }
    }
}
