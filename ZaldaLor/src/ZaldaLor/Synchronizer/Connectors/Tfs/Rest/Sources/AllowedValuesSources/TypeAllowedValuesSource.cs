/*
 * Lists every work item type name in a TFS project, sorted, as the allowed values for work item
 * type fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Extensions;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources.AllowedValuesSources
{
    public class TypeAllowedValuesSource : IAllowedValuesSource
    {
        private readonly TfsCredentials tfsCredentials;
        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;

        public TypeAllowedValuesSource(TfsCredentials tfsCredentials, ITfsRestConnectionFactory tfsRestConnectionFactory)
        {
            this.tfsCredentials = tfsCredentials ?? throw new ArgumentNullException("tfsCredentials");
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException("tfsRestConnectionFactory");
        }

        /// <summary>
        /// Opens a new connection on each call and blocks until the type list arrives. The field
        /// name and profile are ignored. OrderBy is deferred, so sorting by ValueWithLabel's
        /// ordering happens when the caller enumerates.
        /// </summary>
        public IEnumerable<ValueWithLabel> GetAllowedValues(string projectId, string fieldName, Domain.SynchronizationProfile synchronizationProfile, CancellationToken cancellationToken)
        {
            return tfsRestConnectionFactory.Create(tfsCredentials)
                .GetClient<Microsoft.TeamFoundation.WorkItemTracking.WebApi.WorkItemTrackingHttpClient>().GetWorkItemTypesAsync(projectId,null, cancellationToken).SynchronouslyGetResult()
                .Select(type => (ValueWithLabel)type.Name)
                .OrderBy(valueWithLabel => valueWithLabel);
        }
    }
}
