/*
 * Loads the work-item types defined in the profile's project and wraps each in a
 * TfsRestWorkItemType, so generic code can use them through IWorkItemType. Unlike the blocking
 * sources, it awaits the REST call. The credentials and the project are read from the profile on
 * every call, so no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Sources;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Helpers;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources;

public class TfsRestWorkItemTypesSource : IWorkItemTypesSource
    {
        private readonly SynchronizationProfile synchronizationProfile;
        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;

        public TfsRestWorkItemTypesSource(SynchronizationProfile synchronizationProfile, ITfsRestConnectionFactory tfsRestConnectionFactory)
        {
            this.synchronizationProfile = synchronizationProfile ?? throw new ArgumentNullException(nameof(synchronizationProfile));
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException(nameof(tfsRestConnectionFactory));
        }

        public async Task<IEnumerable<IWorkItemType>> GetWorkItemTypes(CancellationToken cancellationToken)
        {
            // ConfigureAwait(false) lets the continuation run without the caller's synchronization
            // context. Cancellation is passed through to the HTTP request.
            var types = await tfsRestConnectionFactory.Create(synchronizationProfile.TfsCredentials)
                .GetClient<WorkItemTrackingHttpClient>()
                .GetWorkItemTypesAsync(synchronizationProfile.TfsProject, cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // Each REST type is wrapped one to one; the number and order of types stay as the
            // server returned them.
            return types.Map(itemType => new TfsRestWorkItemType(itemType));
        }
    }
